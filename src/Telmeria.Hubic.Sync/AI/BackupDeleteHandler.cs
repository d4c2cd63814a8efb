/*
 * Pipeline step that applies a backup's deleted-file policy. A RemoteDelete passes on only when
 * its container's DeletedFileHandling is Delete; otherwise it is logged and yields nothing. Every
 * other change passes through. As an iterator, the check runs only when the result is enumerated.
 */
using System;
using System.Collections.Generic;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
	internal class BackupDeleteHandler : IPipelineElement
	{
		private IObserver<CoreMessage> _messageDispatcher;

		public BackupDeleteHandler(IObserver<CoreMessage> messageDispatcher)
		{
			_messageDispatcher = messageDispatcher;
		}

		public IEnumerable<Change> ProcessChange(Change ch)
		{
			if (ch.Action == Change.ActionType.RemoteDelete)
			{
				BackupDir backup = (BackupDir)Model.Instance.PathController.GetContainerByName(ch.Source.IContainer.Name);
				BackupDeletedFilesHandling deletedFilesHandling = backup.DeletedFileHandling;

				if (deletedFilesHandling == BackupDeletedFilesHandling.Delete)
					yield return ch;
				else
					Log.Main.Debug("Drop operation {0} on {1} because current handler is {2}", ch.Action, ch.Source.RelativePath, backup.DeletedFileHandling);
			}
			else
				yield return ch;
		}
	}
}
