namespace Torderel.CalvaNor.Cryptography
{
  /// <summary>
  /// Holds no code; it only serves as an anchor for namespace documentation.
  /// </summary>
  internal class NamespaceDoc
  {
  }
}
