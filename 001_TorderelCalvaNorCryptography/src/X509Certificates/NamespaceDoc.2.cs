namespace Torderel.CalvaNor.Cryptography.X509Certificates;

/// <summary>
/// Provides API for specific X509 Certificate handling which follows the rules specified in
/// the signature process integration.
/// </summary>
/// <remarks>
/// The namespace Torderel.CalvaNor.Cryptography.X509Certificates is part of the CalvaNor.NET assembly Torderel.CalvaNor.Cryptography.dll.
/// </remarks>
class NamespaceDoc
{
}
