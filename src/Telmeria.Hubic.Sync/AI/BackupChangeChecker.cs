/*
 * Decides what remote action, if any, brings a backup's remote copy in line with a local file,
 * given a local snapshot and a remote object, either of which may be null. CheckChange turns which
 * of the two are present into a two-bit index and dispatches through the handler table. Each
 * handler returns a Change carrying the size delta, or null when nothing is needed.
 */
using System;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
	internal static class BackupChangeChecker
	{
		[Flags]
		private enum StorageKind
		{
			Local = 1,
			Remote = 2,
		}

		private static readonly HandleChange[] ChangeHandlers;

		private delegate Change HandleChange(FrozenFile local, IStorableObject remote);

		static BackupChangeChecker()
		{
			// The order must match the flag values: index 0 is neither, 1 is local only, 2 is
			// remote only and 3 is both.
			ChangeHandlers = new HandleChange[] {
				Nothing,
				Fs,
				Remote,
				FsRemote,
			};
		}

		public static Change CheckChange(FrozenFile local, IStorableObject remote)
		{
			int flags = ((local == null) ? 0 : (int)StorageKind.Local) | ((remote == null) ? 0 : (int)StorageKind.Remote);
			return ChangeHandlers[flags](local, remote);
		}

		private static Change Nothing(FrozenFile local, IStorableObject remote)
		{
			return null;
		}

		private static Change Fs(FrozenFile local, IStorableObject remote)
		{
			return new Change(local.Folder ? Change.ActionType.RemoteMkdir : Change.ActionType.Upload, local, null, false, local.Size);
		}

		private static Change Remote(FrozenFile local, IStorableObject remote)
		{
			FrozenLocalContainer container = Model.Instance.PathController.GetContainerByName(remote.IContainer.Name).Freeze();
			// A remote-only object gets a snapshot rebuilt from its metadata so the RemoteDelete
			// has a source, and the delta is negative, e.g. 100 becomes -100.
			FrozenFile remoteFile = new FrozenFile(remote.RelativePath, container, remote.Hash, remote.Size, remote.Folder, remote.MimeType, DateTime.MinValue, default(DateTime));

			return new Change(Change.ActionType.RemoteDelete, remoteFile, null, false, -remote.Size);
		}

		private static Change FsRemote(FrozenFile local, IStorableObject remote)
		{
			if (local.Folder && remote.Folder)
				return null;

			// A kind mismatch (file vs folder) or a hash difference means re-upload, or a remote
			// mkdir for a local folder; the delta is the size difference, e.g. local 300 over
			// remote 100 gives 200.
			if (local.Folder != remote.Folder || !local.Hash.Equals(remote.Hash))
				return new Change(local.Folder ? Change.ActionType.RemoteMkdir : Change.ActionType.Upload, local, null, false, local.Size - remote.Size);
			else
				return null;
		}
	}
}
