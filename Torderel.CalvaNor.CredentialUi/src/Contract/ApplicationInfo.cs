/*
 * Immutable value record holding a process id with two name strings.
 */
#nullable enable

namespace Torderel.CalvaNor.CredentialUi.Contract
{
    public readonly record struct ApplicationInfo(
        uint Pid,
        string Name,
        string ImageFileName);
}
