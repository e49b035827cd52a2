using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using System.Diagnostics;
using System;

namespace Torderel.CalvaNor.NamedPipe
{
    /// <summary>
    /// Provides static methods that create security objects protecting a NamedPipe server.
    /// </summary>
    /// <remarks>
    /// This class provides security objects that build on common, equivalent principles on Linux and on Windows.
    /// Of course, there is always a certain touch of Windows in this. If you are interested in a creation based on platform specific primitives, have a look at the <see cref="NamedPipeServer"/> for more info.
    /// </remarks>
    public class PipeSecurityFactory
    {
        /// <summary>
        /// Sets local privileges for accessing the pipe on the current session to the owner.
        /// </summary>
        /// <remarks>
        /// "owner" is a well-known security ID (SID) that can be used as a placeholder in permission descriptors in other permission-related methods.
        /// Usually, windows would require to restrict permissions to a specific abstract entity within its user management.
        /// The placeholder substitution allows to point out permissions on a more specific level and make it work on other systems, namely in DATEVs domain, without changing anything.
        /// As a helpful feature for us, the owner is usually the same user that started the service application through the <see cref="Microsoft.AspNetCore.Hosting.WindowsServices"/>"/>, while the "user" refers to the shell user.
        /// </remarks>
        /// <param name="pipeSecurity">Hierarchy of access rights according to principals that are used as subjects.</param>
        /// <param name="accessRights">Operations allowed for applicants under the listed principal.</param>
        private static void SetOwnerPermissions(PipeSecurity pipeSecurity, PipeAccessRights accessRights)
        {
            // Owner of the current process token, which may differ from the token user.
            var owner = WindowsIdentity.GetCurrent().Owner;
            if (owner == null)
            {
                throw new NullReferenceException("Current windows identity owner is null. This is unexpected.");
            }

            // Allow the pipe owner (creator) to have full control over the pipe.
            pipeSecurity.SetAccessRule(new PipeAccessRule(owner, accessRights, AccessControlType.Allow));
        }

        /// <summary>
        /// Sets local privileges for accessing the pipe on the current session to the user.
        /// </summary>
        /// <remarks>
        /// "user" is a well-known security ID (SID) that can be used as a placeholder in permission descriptors in other permission-related methods.
        /// Usually, windows would require to restrict permissions to a specific abstract entity within its user management.
        /// The placeholder substitution allows to point out permissions on a more specific level and make it work on other systems, namely in DATEVs domain, without changing anything.
        /// As a helpful feature for us, the owner is usually the same user that started the service application through the <see cref="Microsoft.AspNetCore.Hosting.WindowsServices"/>"/>, while the "user" refers to the shell user.
        /// </remarks>
        /// <param name="pipeSecurity">Hierarchy of access rights according to principals that are used as subjects.</param>
        /// <param name="accessRights">Operations allowed for applicants under the listed principal.</param>
        private static void SetUserPermissions(PipeSecurity pipeSecurity, PipeAccessRights accessRights)
        {
            var user = WindowsIdentity.GetCurrent().User;
            if (user == null)
            {
                throw new NullReferenceException("Current windows identity user is null. This is unexpected.");
            }

            pipeSecurity.SetAccessRule(new PipeAccessRule(user, accessRights, AccessControlType.Allow));
        }

        /// <summary>
        /// Sets local privileges for accessing the pipe on the current session to all parties that do not have more specific rules.
        /// </summary>
        /// <remarks>
        /// This method is not implemented for this version of CalvaNor, because PipeSecurityAcl, which is used to construct and configure the pipes, lacks the ability to set permissions for LOGON_SID. It could be done wmanually, if we worried about the compatability between the operating systems by that and did not foresee session isolation in future releases.
        /// Introducing these permissions would decrease security level at this point because it would allow connected users to also check and override the sessions access rights.
        /// This might be irrelevant in ALPS, but it is essentially unused overhead in the scope of this product.
        /// </remarks>
        /// <param name="pipeSecurity">Hierarchy of access rights according to principals that are used as subjects.</param>
        /// <param name="accessRights">Operations allowed for applicants under the listed principal.</param>
        private static void SetLogonSessionPermissions(PipeSecurity pipeSecurity, PipeAccessRights accessRights)
        {
            // https://docs.microsoft.com/de-de/dotnet/standard/io/how-to-use-named-pipes-for-network-interprocess-communication#impersonation
            // https://stackoverflow.com/a/28080447
        }

        /// <summary>
        /// Creates an unrestricted permission configuration, regardless of the operating system.
        /// </summary>
        /// <returns>Access rights for anyone, used to construct a secure pipe.</returns>
        private static PipeSecurity CreateUnrestricted()
        {
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.SetAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));
            SetOwnerPermissions(pipeSecurity, PipeAccessRights.FullControl);
            return pipeSecurity;
        }

        /// <summary>
        /// Creates a security configuration that restricts access to the current session.
        /// </summary>
        /// <param name="session0">In a system session (Windows only), some users are made unaccessible, and additions are made to make the communication from a system process to a nonsystem process work properly.</param>
        /// <returns>Access rights for the current session, used to construct a secure pipe.</returns>
        private static PipeSecurity CreateThisSession(bool session0)
        {
            var pipeSecurity = new PipeSecurity();
            SetUserPermissions(pipeSecurity, PipeAccessRights.ReadWrite);
            pipeSecurity.SetAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));

            // In session 0 the server runs as a service, so the service accounts are admitted.
            if (session0)
            {
                // accessRights not accessible @linux
                pipeSecurity.SetAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.ServiceSid, null),
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
                pipeSecurity.SetAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
                pipeSecurity.SetAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null),
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
            }
            else
            {
                // Outside session 0 the administrators group is admitted in place of the service
                // accounts.
                SetLogonSessionPermissions(pipeSecurity, PipeAccessRights.ReadWrite);
                pipeSecurity.SetAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
            }

            // Added last so the owner keeps full control even if the owner is also named in an
            // earlier rule.
            SetOwnerPermissions(pipeSecurity, PipeAccessRights.FullControl);
            return pipeSecurity;
        }

        /// <summary>
        /// Creates a security configuration that is built on the session permissions, extended by the access for UWP applications.
        /// </summary>
        /// <remarks>
        /// This configuration works together with the nuget package Torderel.CalvaNor.NamedPipe.Extensions.UwpMiddleware.
        /// </remarks>
        /// <param name="session0">In a system session (Windows only), some users are made unaccessible, and additions are made to make the communication from a system process to a nonsystem process work properly.</param>
        /// <returns>Access rights for the current session together with UWP apps, used to construct a secure pipe.</returns>
        private static PipeSecurity CreateThisSessionExtended(bool session0)
        {
            var pipeSecurity = CreateThisSession(session0);
            pipeSecurity.SetAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WinBuiltinAnyPackageSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));
            return pipeSecurity;
        }

        /// <summary>
        /// Creates a security configuration that lets all users, sessions, regardless of system or logon session affiliation, access the pipe.
        /// </summary>
        /// <returns>Access rights for users, sessions, regardless of system or logon session affiliation, used to construct a secure pipe.</returns>
        private static PipeSecurity CreateAcrossSessions()
        {
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.SetAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));
            SetOwnerPermissions(pipeSecurity, PipeAccessRights.FullControl);
            return pipeSecurity;
        }

        /// <summary>
        /// Creates a security configuration that lets all users, sessions, regardless of system or logon session affiliation, access the pipe. Adds full control for UWP applications.
        /// </summary>
        /// <remarks>
        /// This configuration works together with the nuget package Torderel.CalvaNor.NamedPipe.Extensions.UwpMiddleware.
        /// </remarks>
        /// <returns>Access rights for users, sessions, regardless of system or logon session affiliation together with UWP apps, used to construct a secure pipe.</returns>
        private static PipeSecurity CreateAcrossSessionsExtended()
        {
            var pipeSecurity = PipeSecurityFactory.CreateAcrossSessions();
            pipeSecurity.SetAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WinBuiltinAnyPackageSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));
            return pipeSecurity;
        }

        /// <summary>
        /// Creates a security configuration based on the specified restrictions.
        /// </summary>
        /// <param name="interProcessAccess">Specifies the boundaries of communication for the desired configuration.</param>
        /// <returns>Access rights used to construct a secure pipe.</returns>
        public static PipeSecurity Create(InterProcessAccess interProcessAccess)
        {
            // Session 0 is where services run, so the result picks the service-oriented rule set.
            var session0 = Process.GetCurrentProcess().SessionId == 0;

            switch (interProcessAccess)
            {
                case InterProcessAccess.Unrestricted:
                    return CreateUnrestricted();
                case InterProcessAccess.ThisSession:
                    return PipeSecurityFactory.CreateThisSession(session0);
                case InterProcessAccess.ThisSessionExtended:
                    return PipeSecurityFactory.CreateThisSessionExtended(session0);
                case InterProcessAccess.AcrossSessions:
                    return PipeSecurityFactory.CreateAcrossSessions();
                case InterProcessAccess.AcrossSessionsExtended:
                    return PipeSecurityFactory.CreateAcrossSessionsExtended();
            }

            // Reached only for values outside the enum, for example a cast integer.
            throw new NotImplementedException($"Pipe security for inter process access '{interProcessAccess}' has not been implemented.");
        }
    }
}
