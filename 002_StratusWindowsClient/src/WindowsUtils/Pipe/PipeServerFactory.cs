/*
 * Builds a named pipe server stream with the given access rules and wraps it in a PipeServer,
 * optionally starting its accept loop. The pipe allows a single instance, so only one client is
 * connected at a time and PipeServer must disconnect one before accepting the next. The two static
 * properties supply ready-made rules, full control for the built-in administrators and read/write
 * for interactive users, and each read of them builds a new rule object.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.IO;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    [SupportedOSPlatform("windows")]
    class PipeServerFactory : IServiceServerCommunicationFactory
    {
        public static PipeAccessRule AdminAccessRule
        {
            get
            {
                var adminSecurityIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

                // Create full control pipe access rule to allow administrators
                return new PipeAccessRule(
                    adminSecurityIdentifier,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow);
            }
        }

        public static PipeAccessRule UserAccessRule
        {
            get
            {
                var interactiveSecurityIdentifier = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);

                // Create full ReadWrite control pipe access rule to allow active users
                return new PipeAccessRule(
                    interactiveSecurityIdentifier,
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow);
            }
        }

        /// <summary>
        /// Convenience form that puts the single rule into a new list and delegates to the list
        /// constructor.
        /// </summary>
        public PipeServerFactory(string pipeName, PipeAccessRule accessRule, string debugName = "pipeServer", string allowedUser = null) : this(pipeName, new List<PipeAccessRule>() { accessRule }, debugName, allowedUser) { }

        public PipeServerFactory(string pipeName, List<PipeAccessRule> accessRules, string debugName = "pipeServer", string allowedUser = null)
        {
            _pipeName = pipeName;
            _accessRules = accessRules;
            _allowedUser = allowedUser;
            _debugName = debugName;
        }

        public ICommunicationServer Create(string workingDirectory = null, bool start = true)
        {
            var security = new PipeSecurity();
            // Rules are added in list order; an empty list leaves the PipeSecurity with no rules
            // added.
            foreach (var rule in _accessRules)
            {
                security.AddAccessRule(rule);
            }

            // Arguments in order: one allowed instance, byte mode, asynchronous I/O, zero in and
            // out buffer sizes, the built security, no handle inheritance and no extra access
            // rights.
            var pipeServer = NamedPipeServerStreamAcl.Create(
                _pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                0,
                security,
                HandleInheritability.None,
                0);

            // Create the async handling
            var server = new PipeServer(pipeServer, _debugName, _allowedUser);
            Log.Debug($"Creating PipeServer with name '{_pipeName}'");
            // With start false the caller can attach OnConnectionOpen handlers before any client
            // can be accepted, then call Start itself.
            if (start)
            {
                server.Start();
            }
            return server;
        }

        private readonly string _pipeName;
        private readonly List<PipeAccessRule> _accessRules;
        private readonly string _allowedUser;
        private readonly string _debugName;
    }
}
