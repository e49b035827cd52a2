namespace Torderel.CalvaNor.Cryptography
{
  /// <summary>
  /// Holds no code; it only serves as an anchor for namespace documentation.
  /// This namespace provides API for querying informations of and about cryptographic providers in Windows
  /// and the available private keys managed by such providers. It defines wrappers around classes defined
  /// in System.Security.Cryptography (CngProvider, CryptoServiceProvider, RSACng, RSA...) to make their
  /// internal functionality available for end users. 
  /// </summary>
  internal class NamespaceDoc
  {
  }
}
