using System.Runtime.CompilerServices;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

/// <summary>
/// The <see cref="Torderel.CalvaNor.Cryptography.X509Certificates"/> namespace provides classes for use with <see
/// cref="System.Security.Cryptography.X509Certificates"/> types.
/// Provides API for specific X509 Certificate handling which follows the rules specified in
/// the signature process integration.
/// </summary>
/// <remarks>
/// The namespace Torderel.CalvaNor.Cryptography.X509Certificates is part of the CalvaNor.NET assembly Torderel.CalvaNor.Cryptography.dll.
/// </remarks>
[CompilerGenerated]
internal class NamespaceDoc
{
}
