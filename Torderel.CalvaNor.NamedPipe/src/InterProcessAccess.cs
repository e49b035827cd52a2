namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// Provides access patterns for pipe security configuration that are comprehensible to code users. The mapping to platform specific rights was thought from the perspective of the Windows Security Model.
/// </summary>
/// <remarks>Restrictions for permissions on principal level are not considered for PipeSecurity attached to pipes via an immediate creation, because it is out of the scope for pipe security and not applicable to general contexts like Linux and MacOs. Custom restrictions by sessions will also not be made.</remarks>
public enum InterProcessAccess
{
    /// <summary>
    /// In the scope of the operating system, allow users, sessions, regardless of system or logon session affiliation, to access the pipe (environment like Linux or MacOs).
    /// </summary>
    ThisSession,
    /// <summary>
    /// In the scope of the operating system but extended for applications that were started as UWP processes, allow users, sessions, regardless of system or logon session affiliation, to access the pipe (environment like Linux or MacOs).
    /// </summary>
    ThisSessionExtended,
    /// <summary>
    /// Same as <see cref="ThisSession"/> in the environment of Linux and MacOs. On Windows, this does not only work within USER and SYSTEM sessions, but also across those and between services in session no. 0.
    /// </summary>
    /// <remarks>Cannot be trusted on Windows! Somewhere overloaded to environment-specific purposes, without communicating the changed limitations.</remarks>
    AcrossSessions,
    /// <summary>
    /// Same as <see cref="ThisSessionExtended"/> in the environment of Linux and MacOs. On Windows, this does not only work within USER and SYSTEM sessions, but also across those and between services in session no. 0.
    /// </summary>
    /// <remarks>Cannot be trusted on Windows! Somewhere overloaded to environment-specific purposes, without communicating the changed limitations.</remarks>
    AcrossSessionsExtended,
    /// <summary>
    /// In the scope of all operating systems, allow all nodes and languages to access the pipe, without distinction by principal affiliation.
    /// </summary>
    Unrestricted
}
