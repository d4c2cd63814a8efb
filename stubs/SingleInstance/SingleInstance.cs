// Stand-in for the single-instance helper the WPF program was built with (SingleInstance<T> and
// ISingleInstanceApp), which no package registry serves. Written from its callers in
// App.xaml.cs: a per-user named mutex decides which process is the first one; a later process
// hands its command line to the first one over a per-user IPC channel, and the first one runs it
// through ISingleInstanceApp.SignalExternalCommandLineArgs on its WPF dispatcher.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// Implemented by the application that receives the command lines of later instances.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Object published by the first instance; a later instance calls Forward through the channel.
    /// </summary>
    internal sealed class CommandLineReceiver : MarshalByRefObject
    {
        internal static Func<IList<string>, bool> Target;

        public bool Forward(string[] args)
        {
            var target = Target;
            return target != null && target(args);
        }

        public override object InitializeLifetimeService()
        {
            // Lives as long as the channel does.
            return null;
        }
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string ObjectName = "CommandLine";
        private static Mutex _mutex;
        private static IpcServerChannel _channel;

        /// <summary>
        /// True when no other instance of uniqueName runs for this user: this process then
        /// listens for the command lines of later ones. False when one runs: this process's
        /// command line has been handed to it.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string id = uniqueName + "." + Environment.UserName;
            bool first;
            var mutex = new Mutex(true, id, out first);
            if (!first)
            {
                mutex.Dispose();
                Forward(id, Environment.GetCommandLineArgs());
                return false;
            }
            _mutex = mutex;
            Listen(id);
            return true;
        }

        public static void Cleanup()
        {
            if (_channel != null)
            {
                ChannelServices.UnregisterChannel(_channel);
                _channel = null;
            }
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
            }
        }

        private static void Listen(string id)
        {
            IDictionary properties = new Dictionary<string, string>();
            properties["name"] = id;
            properties["portName"] = id;
            properties["exclusiveAddressUse"] = "false";
            _channel = new IpcServerChannel(properties, new BinaryServerFormatterSinkProvider());
            ChannelServices.RegisterChannel(_channel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(CommandLineReceiver), ObjectName, WellKnownObjectMode.Singleton);
            // Calls arrive on a remoting thread; the application handles them on its UI thread.
            CommandLineReceiver.Target = args =>
            {
                var app = Application.Current as TApplication;
                if (app == null)
                    return false;
                return app.Dispatcher.Invoke(new Func<bool>(() => app.SignalExternalCommandLineArgs(args)));
            };
        }

        private static void Forward(string id, string[] args)
        {
            var channel = new IpcClientChannel(id + ".client", new BinaryClientFormatterSinkProvider());
            ChannelServices.RegisterChannel(channel, false);
            try
            {
                var receiver = (CommandLineReceiver)RemotingServices.Connect(typeof(CommandLineReceiver), "ipc://" + id + "/" + ObjectName);
                receiver.Forward(args);
            }
            finally
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}
