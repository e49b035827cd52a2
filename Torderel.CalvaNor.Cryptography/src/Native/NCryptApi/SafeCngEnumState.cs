using System;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// Safe handle used to hold enumeration state. By putting this into a safe handle, it can be
/// safely freed, even in the event of an exceptional situation.
/// </summary>
internal class SafeCngEnumState : SafeCngBufferHandle
{
    /// <summary>
    /// The parameterless constructor creates an owning zero handle. It serves as the initial state
    /// that NCryptEnumKeys fills in.
    /// </summary>
    private SafeCngEnumState()
      : base()
    {
    }

    public SafeCngEnumState(IntPtr pEnumState, bool ownsHandle)
      : base(pEnumState, ownsHandle)
    {
    }

    /// <summary>
    /// Returns a new instance on each access. A shared one could not be reused after it is closed.
    /// Each access yields a fresh zero state that starts a new enumeration.
    /// </summary>
    public static SafeCngEnumState Zero => new();
}
