using Torderel.CalvaNor.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography
{
    public class ProviderInfo
    {
        /// <summary>
        /// The constructor is internal, so instances only come from the library. The properties
        /// stay settable internally.
        /// </summary>
        internal ProviderInfo(string name, ProviderType type, ProviderImplementation implementationFlags)
        {
            Name = name;
            Type = type;
            Implementation = implementationFlags;
        }

        /// <summary>
        /// Gets the name of the provider.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the type of the provider.
        /// </summary>
        public ProviderType Type { get; internal set; }

        /// <summary>
        /// Gets the implementation of the provider.
        /// </summary>
        public ProviderImplementation Implementation { get; internal set; }

        /// <summary>
        /// Provider equality
        /// </summary>
        public bool Is(CngProvider provider) => Name == provider.Provider && Type == ProviderType.CNG;

        /// <summary>
        /// Provider equality
        /// </summary>
        public bool Is(CryptoServiceProvider provider) => Name == provider.Provider && Type == provider.ProviderType;
    }
}
