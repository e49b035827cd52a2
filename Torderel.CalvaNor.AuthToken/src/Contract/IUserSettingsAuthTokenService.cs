using Torderel.CalvaNor.AuthToken.Services;
using System.Threading.Tasks;

namespace Torderel.CalvaNor.AuthToken.Contract
{
    /// <summary>
    /// Provides methods and properties for the user settings.
    /// </summary>
    public interface IUserSettingsAuthTokenService
    {
        /// <summary>
        /// Proxy settings.
        /// </summary>
        SecureProxySettings ProxySettings { get; }

        /// <summary>
        /// Loads user settings (async).
        /// </summary>
        /// <returns>Task</returns>
        Task LoadAsync();

        /// <summary>
        /// Saves user settings (async).
        /// </summary>
        /// <returns>Task</returns>
        Task SaveAsync();

    }
}
