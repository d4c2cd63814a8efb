/*
 * Hosts a .NET Remoting IPC endpoint inside the test process so that shell-extension code can call
 * a fake app. The constructor points the static ForwardingServer.Target at the given object, opens
 * a named server channel and registers ForwardingServer as a singleton once per process. Every
 * remote call on that singleton is passed straight to Target. Dispose unregisters only the
 * channel, so a later IpcServer can reopen the same port name with a new target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using Telmeria.Hubic.Sync.IPC;

namespace Shell.Tests
{
    /// <summary>
    /// Registers ForwardingServer on an IpcServerChannel the way the app's
    /// ShellExtensionIPC.StartServer does, except that Mono refuses ensureSecurity=true for its
    /// unix-socket channel; calls go to the target given, until disposed.
    /// </summary>
    sealed class IpcServer : IDisposable
    {
        /// <summary>
        /// Set after the first construction: the well-known type stays registered for the life of
        /// the process, while channels come and go with each instance.
        /// </summary>
        static bool _typeRegistered;
        readonly IpcServerChannel _channel;

        public IpcServer(IShellExtensionIPC target)
        {
            ForwardingServer.Target = target;
            IDictionary properties = new Dictionary<string, string>();
            properties["name"] = IPCConstants.PORT_NAME;
            properties["portName"] = IPCConstants.PORT_NAME;
            properties["exclusiveAddressUse"] = "false";
            // Grants the current Windows account access to the channel; the identity is disposed
            // as soon as its name has been read.
            using (var identity = WindowsIdentity.GetCurrent())
                properties["authorizedGroup"] = identity.Name;
            // The Low filter level limits which types the server will deserialize from incoming
            // calls.
            var provider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Low };
            _channel = new IpcServerChannel(properties, provider);
            // The second argument is true only when no Mono.Runtime type can be loaded.
            ChannelServices.RegisterChannel(_channel, Type.GetType("Mono.Runtime") == null);
            if (!_typeRegistered)
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(ForwardingServer), IPCConstants.SHELLEXT_OBJECT_NAME, WellKnownObjectMode.Singleton);
            _typeRegistered = true;
        }

        public void Dispose()
        {
            ChannelServices.UnregisterChannel(_channel);
        }
    }

    public class ForwardingServer : MarshalByRefObject, IShellExtensionIPC
    {
        internal static IShellExtensionIPC Target;

        public void GetItemStatus(string absolutePath, out int status, out int backupStatus, out bool published, out bool canBePublished)
        {
            Target.GetItemStatus(absolutePath, out status, out backupStatus, out published, out canBePublished);
        }

        public void Publish(string absolutePath) { Target.Publish(absolutePath); }
        public void Unpublish(string absolutePath) { Target.Unpublish(absolutePath); }
        public string GetPublishUrl(string absolutePath) { return Target.GetPublishUrl(absolutePath); }
        public Tuple<long, DateTime>[] GetOlderVersions(string absolutePath) { return Target.GetOlderVersions(absolutePath); }
        public void DownloadOlderVersion(long versionId) { Target.DownloadOlderVersion(versionId); }
        public void CreateBackup(string absolutePath) { Target.CreateBackup(absolutePath); }
        public void IncrementBackup(string absolutePath) { Target.IncrementBackup(absolutePath); }
    }
}
