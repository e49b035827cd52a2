/*
 * Settings for the authentication token service: an authority string and a list of extra endpoint
 * base addresses, both starting empty rather than null.
 */
using System.Collections.Generic;

namespace Torderel.CalvaNor.AuthToken.Services
{
    public class AuthenticationTokenServiceOptions
    {
        public string               Authority                    { get; set; } = string.Empty;
        public List<string>         AdditionalEndpointBaseAddresses { get; set; } = new List<string>();
    }
}
