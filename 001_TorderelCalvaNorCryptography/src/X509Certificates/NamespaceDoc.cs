using System.Runtime.CompilerServices;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

/// <summary>
/// The <see cref="Torderel.CalvaNor.Cryptography.X509Certificates"/> namespace provides classes for use with <see
/// cref="System.Security.Cryptography.X509Certificates"/> types.
/// </summary>
[CompilerGenerated]
internal class NamespaceDoc
{
}
