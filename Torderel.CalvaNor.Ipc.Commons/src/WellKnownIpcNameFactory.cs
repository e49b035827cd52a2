using System.Diagnostics;

namespace Torderel.CalvaNor.Ipc.Commons;

/// <summary>
/// Builds the names under which the CalvaNor Host and its plugins are found by other processes. A client
/// builds a name the same way as the server does, so both meet without exchanging it.
/// </summary>
public static class WellKnownIpcNameFactory
{
    private const string Prefix = "Torderel.CalvaNor.";

    public static HostNames CalvaNorHostNet { get; } = new(Prefix + "HostNet");

    public static ServiceNames SmartCardPinDialogUi { get; } = new(Prefix + "SmartCardPinDialogUi");

    public static ServiceNames MessageBoxUi { get; } = new(Prefix + "MessageBoxUi");

    public static ServiceNames AuthToken { get; } = new(Prefix + "AuthToken");

    /// <summary>
    /// Appends the id of the current Windows session, so each logged-on session has its own name.
    /// </summary>
    private static string InThisSession(string name) => $"{name}.{Process.GetCurrentProcess().SessionId}";

    public class HostNames
    {
        private readonly string _name;

        internal HostNames(string name) => _name = name;

        /// <summary>
        /// Name that allows one running host per session.
        /// </summary>
        public string CreateSingleInstanceName() => InThisSession(_name + ".SingleInstance");

        /// <summary>
        /// Title of the host's hidden window, by which processes on the same desktop find it.
        /// </summary>
        public string CreateHiddenWindowTitle() => _name + ".HiddenWindow";
    }

    public class ServiceNames
    {
        private readonly string _name;

        internal ServiceNames(string name) => _name = name;

        /// <summary>
        /// Name of the service's pipe on this machine.
        /// </summary>
        /// <param name="acrossSessions"><c>false</c>: the name carries the current session's id, so the
        /// host of every logged-on session serves its own pipe, and a client in the same session builds the
        /// same name. <c>true</c>: the name is the same in all sessions, for a server that clients in other
        /// sessions (e.g. services in session 0) must find; only one host on the machine can serve it.</param>
        public string CreateLocalServiceEndpointName(bool acrossSessions = false) =>
            acrossSessions ? _name : InThisSession(_name);
    }
}
