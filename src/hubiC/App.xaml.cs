/*
 * Acts as the program's entry point: Main parses the command line into one of the CommandAction
 * methods and runs it, and "run" (also the default) starts the WPF application. Only one process
 * may run the application, decided through SingleInstance with the Unique name. The other commands
 * act through InvokeIPCCommand: in a command-line process they execute nothing themselves and only
 * report whether an instance is running, while SignalExternalCommandLineArgs parses arguments from
 * another process and invokes the same methods here, where IsInitialized is already true and the
 * actions run directly. Assemblies embedded as resources are resolved by EmbeddedResourcesLoader.
 */
using Telmeria.Hubic.Sync.Library.Interface.Constant;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.Windows;
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Windows;
using Application = System.Windows.Application;

namespace Telmeria.Hubic.Sync.WPF
{
	public partial class App : ISingleInstanceApp
	{
		/// <summary>
		/// Both "run" and the other commands check this name, so they find the same running
		/// instance.
		/// </summary>
		private const string Unique = "hubiC";
		/// <summary>
		/// True only in the process that started the application; it tells a command whether to act
		/// or just report.
		/// </summary>
		private bool IsInitialized;
		private Telmeria.Hubic.Sync.Miscellaneous.ArgParse Parser;

		[CommandAction("run", Description = "OPT_RUN_DESC")]
		public void RunApplication([CommandParameter(Kind = ParamKind.Option, Description = "OPT_RUN_DEBUG")] int debug = 0, 
			[CommandParameter(Kind = ParamKind.Option, Description = "OPT_RUN_CULTURE")] string culture = null, 
			[CommandParameter(Kind = ParamKind.Flag, Description = "OPT_RUN_SHOWSYNC")] bool showsync = false)
		{
			// A "run" forwarded to the running instance only applies its culture and showsync
			// options.
			if (IsInitialized) {
				if (culture != null) {
					Translations.Culture = System.Globalization.CultureInfo.CreateSpecificCulture(culture);
				}
				if (showsync) {
					Model.Instance.ShowSynchronizedDir(true);
				}
				return;
			}
			// Detaches from the console attached in Main, so the long-running GUI stops writing to
			// the launching terminal.
			FreeConsole();
			IsInitialized = true;
			// Check if Another instance is already running
			// and was run with no argument
			if (SingleInstance<App>.InitializeAsFirstInstance(Unique) == false)
			{
				// The first argument is the executable path, so a length of 1 means no arguments:
				// a plain launch gets the dialog, while "run --showsync" quietly hands over.
				if (Environment.GetCommandLineArgs().Length <= 1)
				{
					System.Windows.Forms.MessageBox.Show(
						Translations.ALREADY_RUNNING_ERROR,
						Translations.APP_NAME,
						System.Windows.Forms.MessageBoxButtons.OK,
						System.Windows.Forms.MessageBoxIcon.Warning);
				}
				return;
			}

			// debug 0 or negative keeps WARN, 1 gives INFO, 2 and above give DEBUG.
			LogLevel logLevel = LogLevel.WARN;
			if (debug == 1) {
				logLevel = LogLevel.INFO;
			}
			else if (debug >= 2) {
				logLevel = LogLevel.DEBUG;
			}
			// FATAL entries open a dialog through ErrorDialogLogger; the file logger's level
			// follows the debug option.
			Log.Main.AddLogger(LogLevel.FATAL, new ErrorDialogLogger());
			Log.Main.AddLogger(logLevel, new FileLogger(Path.Combine(Telmeria.Hubic.Sync.Library.Interface.Constant.Miscellaneous.CONF_DIRECTORY, "application.log")));
			Log.Main.AddLogger(LogLevel.INFO, new BugReportLogger(GlobalOptions.Instance.OrganizationUuid, LogLevel.ERROR, 15));
			Log.Main.Info("Application starts (Version: {0}-{1})", Assembly.GetEntryAssembly().GetName().Version, Environment.Is64BitProcess ? 64 : 32);
			WindowsPlatformManager.Setup();
			// OnApplicationExit disposes the model and the log when the WPF application ends.
			Exit += OnApplicationExit;

			// Prepare And launch Application
			InitializeComponent();
			// Additional resources
			if (culture != null) {
				Translations.Culture = CultureInfo.CreateSpecificCulture(culture);
			}
			if (showsync) {
				Model.Instance.ShowSynchronizedDir(true);
			}
			// Blocks until the application exits; the single-instance cleanup runs only
			// afterwards.
			Run();

			//Free Resources
			SingleInstance<App>.Cleanup();
		}

		/// <summary>
		/// In the main process the action runs at once. Elsewhere, winning the single-instance
		/// check means no application is running, so an error is printed; otherwise "done" is
		/// printed and the action is left to the running instance.
		/// </summary>
		private void InvokeIPCCommand(Action actionOnMainProcess)
		{
			if (IsInitialized) {
				actionOnMainProcess();
				return;
			}
			if (SingleInstance<App>.InitializeAsFirstInstance(Unique)) {
				Console.Error.WriteLine(Translations.OPT_NOT_RUNNING);
				return;
			}
			Console.WriteLine(Translations.OPT_DONE);
		}

		[CommandAction("speed", Description = "OPT_SPEED_DESC")]
		public void SetSpeed([CommandParameter(Kind = ParamKind.Option, Description = "OPT_SPEED_UPLOAD")] long? upload = null, 
			[CommandParameter(Kind = ParamKind.Option, Description = "OPT_SPEED_DOWNLOAD")] long? download = null)
		{
			InvokeIPCCommand(() =>
			{
				if (upload != null) {
					GlobalOptions.Instance.UploadSpeedLimit = upload.Value;
				}
				if (download != null) {
					GlobalOptions.Instance.DownloadSpeedLimit = download.Value;
				}
			});
		}

		[CommandAction("update", Description = "OPT_UPDATE_DESC")]
		public void UpdateBackup([CommandParameter(Description = "OPT_UPDATE_NAME")] string name) 
		{
			InvokeIPCCommand(() => {
				// A paused client refuses the update and only logs a warning.
				if (Model.Instance.StateManager.IsPaused == true) {
					Log.Main.Warn("Cannot update backup {0} while hubiC is paused.", name);
					return;
				}
				try {
					// The name maps to a container, e.g. "laptop" becomes
					// "HubiC-DeskBackup_laptop"; a container of another kind fails the cast and is
					// caught below.
					var backup = (BackupDir)Model.Instance.PathController.GetContainerByName("HubiC-DeskBackup_" + name);
					// A backup of another computer is left alone, as one that does not exist.
					if (!backup.Owned)
						throw new RootPathController.SynchronizationDirNotFoundException(backup.Name);
					// Queues the backup's root and then starts synchronization, so the queued
					// entry is included.
					Model.Instance.QueueSynchronization(backup.File);
					Model.Instance.TriggerSynchronization();
				}
				catch (RootPathController.SynchronizationDirNotFoundException) {
					Log.Main.Warn("Cannot update backup {0}: it does not exists or is not attached to this computer.", name);
				}
				catch (InvalidCastException) {
					Log.Main.Warn("Cannot update backup {0}: this is not a backup.", name);
				}
			});
		}

		[CommandAction("pause", Description = "OPT_PAUSE_DESC")]
		public void Pause()
		{
			InvokeIPCCommand(() => {
				Model.Instance.StateManager.IsPaused = true;
			});
		}

		[CommandAction("resume", Description = "OPT_RESUME_DESC")]
		public void Resume()
		{
			InvokeIPCCommand(() => {
				Model.Instance.StateManager.IsPaused = false;
			});
		}

		[STAThread]
		public static void Main()
		{
			// Registered before anything else so that assemblies embedded as resources can be
			// found when later code first needs them.
			AppDomain.CurrentDomain.AssemblyResolve += EmbeddedResourcesLoader.AssemblyResolveHandler;
			// -1 attaches to the parent process's console so command output reaches the calling
			// terminal; errors are sent to the same stream.
			AttachConsole(-1);
			Console.SetError(Console.Out);
			string copyright = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true).Cast<AssemblyCopyrightAttribute>().First().Copyright;

			var app = new App();
			app.Parser = new ArgParse(v => Telmeria.Hubic.Sync.WPF.Translations.ResourceManager.GetString(v));
			app.Parser.Header = String.Format(Telmeria.Hubic.Sync.WPF.Translations.CLI_HEADER_WIN, Assembly.GetEntryAssembly().GetName().Version, copyright, Environment.OSVersion.VersionString, Environment.Version);
			app.Parser.Footer = Translations.CLI_FOOTER_WIN;
			app.Parser.AddCommands(app);
			// A command line without a command starts the application with default options.
			app.Parser.DefaultCommand = () => app.RunApplication();

			var action = app.Parser.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());
			// Unparsable arguments end with exit code 1; a failing command ends with code 2.
			if (action == null) {
				Environment.Exit(1);
			}
			try {
				action.Invoke();
			}
			catch (System.Reflection.TargetInvocationException ex) {
				// Get second level exception if any
				var message = String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DEBUG")) ? ex.InnerException.Message : ex.InnerException.ToString();
				Console.Error.WriteLine(Telmeria.Hubic.Sync.WPF.Translations.CLI_FAILURE, message);
				Environment.Exit(2);
			}
		}

		#region IPC Command Line Management
		[DllImport("Kernel32.dll")]
		public static extern bool AttachConsole(int processId);
		[DllImport("Kernel32.dll")]
		public static extern bool FreeConsole();

		/// <summary>
		/// Returns false only when the forwarded command threw; unknown commands are logged and
		/// still return true.
		/// </summary>
		public bool SignalExternalCommandLineArgs(IList<string> args)
		{
			Log.Main.Debug("An external app has been run with: {0}", string.Join(" ", args));
			var action = Parser.Parse(args.Skip(1).ToArray());
			if (action == null) {
				Log.Main.Warn("Got unknown external command: {0}", string.Join(" ", args));
			}
			else {
				try {
					action.Invoke();
				}
				catch (System.Reflection.TargetInvocationException ex) {
					// This instance freed its console at start: the failure goes to the log.
					Log.Main.Error("Failed to run external command: {0}", ex.InnerException);
					return false;
				}
			}
			return true;
		}
		#endregion

		#region Application Handlers

		protected override void OnStartup(StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			base.OnStartup(e);
		}
		
		/// <summary>
		/// Errors while disposing the model are swallowed so that the log is still closed.
		/// </summary>
		private static void OnApplicationExit(object sender, ExitEventArgs e)
		{
			try {
				Model.Instance.Dispose();
			}
			catch {
				// Ignore this exception as we don't care
			}
			Log.Main.Info("Application ends");
			Log.Main.Dispose();
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// The FATAL entry opens the error dialog before the application is shut down.
			Log.Main.Fatal(e.ExceptionObject.ToString());
			Shutdown();
		}
		#endregion
	}

	#region Load Embedded Libraries

	/// <summary>
	/// Serves assemblies stored as resources named "Telmeria.Hubic.Sync.WPF.Resources.&lt;simple
	/// name&gt;.dll", e.g. a request for "Foo, Version=…" looks for "…Resources.Foo.dll". Loaded
	/// assemblies are cached and the lock serialises concurrent resolves; a missing resource
	/// returns null so normal resolution failure follows.
	/// </summary>
	internal static class EmbeddedResourcesLoader
	{
		static Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string, Assembly>();
		internal static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
		{
			lock (LoadedAssemblies) {
				var fileName = "Telmeria.Hubic.Sync.WPF.Resources." + new AssemblyName(args.Name).Name + ".dll";
				Assembly assembly;
				if (LoadedAssemblies.TryGetValue(fileName, out assembly)) {
					return assembly;
				}

				using(Stream dllStream = typeof(App).Assembly.GetManifestResourceStream(fileName)) {
					if (dllStream == null) {
						return null;
					}
					var rawAssembly = new byte[dllStream.Length];
					dllStream.Read(rawAssembly, 0, rawAssembly.Length);
					assembly = Assembly.Load(rawAssembly);
				}
				LoadedAssemblies[fileName] = assembly;
				return LoadedAssemblies[fileName];
			}
		}
	}
	#endregion

	/// <summary>
	/// Reports fatal log entries in a task dialog on the UI thread; Dispatcher.Invoke makes the
	/// logging thread wait until the dialog closes, and an attached debugger breaks first.
	/// </summary>
	internal class ErrorDialogLogger : ILogger, IDisposable
	{
		public void Log(string message, string method, LogLevel level)
		{
			if (System.Diagnostics.Debugger.IsAttached) { System.Diagnostics.Debugger.Break(); }
			Application.Current.Dispatcher.Invoke((Action)(() => TaskDialogInterop.TaskDialog.ShowMessage(null,
				WPF.Translations.APP_NAME, WPF.Translations.CRITICAL_ERROR_CAPTION, String.Format(WPF.Translations.CRITICAL_ERROR_MSG, Telmeria.Hubic.Sync.Library.Interface.Constant.Miscellaneous.CONF_DIRECTORY), message, null, null,
				TaskDialogInterop.TaskDialogCommonButtons.Close, TaskDialogInterop.VistaTaskDialogIcon.Error, TaskDialogInterop.VistaTaskDialogIcon.None)));
		}

		public void Dispose()
		{
		}
	}
}
