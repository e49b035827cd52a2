using System.Security;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// EBICS passwords saved per card, encrypted by the card.
/// </summary>
public interface IEbicsPasswordService : IDisposable
{
    Task<string> GetEncryptedPasswordAsync(string ebicsId);

    Task<SecureString> DecryptPasswordAsync(string encryptedPassword);

    Task SavePasswordAsync(string ebicsId, string ebicsName, SecureString password);
}
