/*
 * Serves requests from the shell extension over a named IPC remoting channel, answering status,
 * version and publish-URL queries from CommonIPC and the model. StartServer registers the channel
 * and one singleton object that handles every call. Requests that show UI are posted to the WPF
 * dispatcher with BeginInvoke and publish/unpublish go to the thread pool, so those remote calls
 * return before the work finishes; the other calls run on the remoting thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Telmeria.Hubic.Sync.IPC;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.ViewModel;
using Telmeria.Hubic.Sync.WPF.View;
using Telmeria.Hubic.Sync.WPF.ViewModel.Backup;
using Telmeria.Utility;
using Application = System.Windows.Application;

namespace Telmeria.Hubic.Sync.WPF
{
	class ShellExtensionIPC : MarshalByRefObject, IShellExtensionIPC
	{
		/// <summary>
		/// Registered as a singleton, so this one CommonIPC serves every client call.
		/// </summary>
		private CommonIPC IPCAPI = new CommonIPC();

		public static void StartServer()
		{
			try {
				string uri = IPCConstants.PORT_NAME;

				IDictionary properties = new Dictionary<string, string>();
				properties["name"] = uri;
				properties["portName"] = uri;
				// Setting authorizedGroup to the current account's name restricts which users may
				// connect to the channel.
				properties["exclusiveAddressUse"] = "false";
				using (var identity = WindowsIdentity.GetCurrent()) {
					properties["authorizedGroup"] = identity.Name;
				}

				var provider = new BinaryServerFormatterSinkProvider();
				// The Low filter level limits which types the binary formatter will deserialize
				// from clients.
				provider.TypeFilterLevel = TypeFilterLevel.Low;
				var serverChannel = new IpcServerChannel(properties, provider);

				ChannelServices.RegisterChannel(serverChannel, true);
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(ShellExtensionIPC), IPCConstants.SHELLEXT_OBJECT_NAME, WellKnownObjectMode.Singleton);
				Log.Main.Info("Shell extension IPC server started on " + serverChannel.GetChannelUri());
			}
			catch (Exception e) {
				// A failure only gets logged; the application keeps running without the server.
				Log.Main.Error("Got unknown error instanciating IPC channel: {0}", e);
			}
		}

		public void GetItemStatus(string absolutePath, out int status, out int backupStatus, out bool published, out bool canBePublished)
		{
			var ret = IPCAPI.GetItemStatus(absolutePath);
			// Status enums are flattened to ints for the remoting out parameters.
			status = (int)ret.Status;
			backupStatus = (int)ret.BackupStatus;
			published = ret.IsPublished;
			canBePublished = ret.CanBePublished;
		}

		public Tuple<long, DateTime>[] GetOlderVersions(string absolutePath)
		{
			var versions = IPCAPI.GetOlderVersions(absolutePath);
			Log.Main.Info("Versions for {0}: {1}", absolutePath, string.Join(" ; ", versions.Select(v => string.Format("{0}={1}", v.Item1, v.Item2))));
			return versions;
		}

		private void DoDownloadOlderVersion(long versionId)
		{
			Log.Main.Info("Going to download version ID {0}", versionId);
			var retFiles = IPCAPI.GetOlderVersionDescriptor(versionId);
			// An unknown version ID gets an error balloon and no dialog.
			if (retFiles == null) {
				((MainWindow)Application.Current.MainWindow).ShowBalloonTip(
					WPF.Translations.APP_NAME, WPF.Translations.DOWNLOAD_NOT_FOUND, ToolTipIcon.Error);
				return;
			}
			SaveFileDialog sfd = new SaveFileDialog
				{
					Title = WPF.Translations.SELECT_FILE,
					FileName = PathUtils.GetFileName(retFiles.Item1.RelativePath),
					RestoreDirectory = true,
					CreatePrompt = false,
					OverwritePrompt = true,
					Filter = WPF.Translations.ALL_FILES_FILTER + "|*.*"
				};
			// The download starts only when the user confirms a destination.
			if (sfd.ShowDialog() == DialogResult.OK) {
				Model.Instance.DownloadOlderVersion(retFiles.Item2, sfd.FileName);
			}
		}

		public void DownloadOlderVersion(long versionId)
		{
			// The save dialog must run on the UI thread, and BeginInvoke lets the remote call
			// return at once.
			Application.Current.Dispatcher.BeginInvoke((Action<long>)DoDownloadOlderVersion, versionId);
		}

		public void Publish(string absolutePath)
		{
			ThreadPool.QueueUserWorkItem(o => IPCAPI.Publish((string)o), absolutePath);
		}

		public void Unpublish(string absolutePath)
		{
			ThreadPool.QueueUserWorkItem(o => IPCAPI.Unpublish((string)o), absolutePath);
		}

		public string GetPublishUrl(string absolutePath)
		{
			return Model.Instance.Publication.GetPublishUrl(absolutePath);
		}

		private void ShowCreateBackupWindow(string absolutePath)
		{
			var oCreateBackup = new View.Backup.CreateBackup();
			// The view model is disposed once the modal dialog closes.
			using (var vm = new CreateBackupViewModel(absolutePath)) {
				oCreateBackup.DataContext = vm;
				oCreateBackup.Activate();
				oCreateBackup.Topmost = true;
				oCreateBackup.ShowDialog();
			}
		}

		public void CreateBackup(string absolutePath)
		{
			Application.Current.Dispatcher.BeginInvoke((Action<string>)ShowCreateBackupWindow, absolutePath);
		}

		public void IncrementBackup(string absolutePath)
		{
			// Unlike publishing, this runs synchronously on the remoting thread.
			IPCAPI.IncrementBackup(absolutePath);
		}
	}
}
