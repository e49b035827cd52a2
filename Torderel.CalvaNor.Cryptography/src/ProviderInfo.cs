using System;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography
{
  /// <summary>
  /// Provider information
  /// </summary>
  public class ProviderInfo
  {

    /// <summary>
    /// Values are stored as given; implementationFlags may be Unknown when a provider does not
    /// report them.
    /// </summary>
    internal ProviderInfo(
      String name,
      ProviderType type,
      ProviderImplementation implementationFlags)
    {
      Name = name;

      Type = type;

      Implementation = implementationFlags;
    }

    /// <summary>
    /// Name like provided by Windows CryptoApi or Crypto-NextGenation (Crypt vs NCrypt).
    /// </summary>
    public String Name { get; internal set; }

    /// <summary>
    /// Type like provided by Windows CryptoApi or Crypto-NextGenation (Crypt vs NCrypt).
    /// </summary>
    public ProviderType Type { get; internal set; }

    /// <summary>
    /// Implementation type (hardware, software or smartcard)
    /// </summary>
    public ProviderImplementation Implementation { get; internal set; }

    /// <summary>
    /// convenience comparison 
    /// </summary>
    /// <param name="provider">Crypto-NextGenation (Crypt vs NCrypt)</param>
    public Boolean Is(CngProvider provider)
    {
      // CNG providers are matched on name alone plus the Cng type, since CngProvider has no
      // provider type.
      return Name == provider.Provider
        &&
        Type == ProviderType.Cng;
    }

    /// <summary>
    /// convenience comparison 
    /// </summary>
    /// <param name="provider">Windows CryptoApi</param>
    public Boolean Is(CryptoServiceProvider provider)
    {
      // Both name and CryptoAPI type must match, as one name can be registered under several
      // types.
      return Name == provider.Provider
        &&
        Type == provider.ProviderType;
    }
  }
}
