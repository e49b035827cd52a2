namespace Torderel.CalvaNor.Info;

/// <summary>
/// Version of a component of CalvaNor Basis Compact, as it is shown to the user.
/// </summary>
public class CalvaNorBasisCompactComponentVersion
{
    private readonly Version _version;

    public CalvaNorBasisCompactComponentVersion(Version version) => _version = version;

    /// <summary>
    /// The parts the version was made with, e.g. "3.1.20".
    /// </summary>
    public override string ToString() => _version.ToString();
}
