/*
 * Resolves change conflicts by moving the local file aside under a new conflict name, deleting the
 * model's record for the old path, and queuing synchronization for both the old and the new path.
 * ProcessChange consumes ChangeConflict changes, so nothing follows them down the pipeline, and
 * passes every other change through unchanged. Every failure during resolution is caught and only
 * logged. A file-in-use error is logged at info level, and any other error is logged as an error.
 */
using System;
using System.Collections.Generic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
    class ConflictHandler : IPipelineElement
    {
        private readonly IObserver<CoreMessage> _messageDispatcher;

        public ConflictHandler(IObserver<CoreMessage> messageDispatcher)
        {
            _messageDispatcher = messageDispatcher;
        }

        private void HandleChangeConflict(Change ch)
        {
            FrozenFile f = ch.Source;
            Log.Main.Info("Conflict detectd on {0}.", f.GetFullPath());
            try
            {
                IFileInfo info = PlatformManager.Instance.FileSystem.Info(f.LocalPath);
                string fileName = info.GetFileName();
                string dirName = info.GetFolderName();
                bool isDir = info != null && info.Folder;
                // The predicate accepts a candidate name only when nothing with that name exists
                // yet in the same local folder, so the move below does not overwrite an existing
                // entry.
                string newName = PathUtils.FindConflictingName(Translations.CONFLICT_KIND_CHANGE, fileName, isDir,
                    n => !PlatformManager.Instance.FileSystem.Exists(PathUtils.Combine(dirName, n)));
                string newPath = PathUtils.Combine(dirName, newName);
                Log.Main.Info("Move local file {0} to {1}", f.LocalPath, newPath);
                PlatformManager.Instance.FileSystem.Move(f.LocalPath, newPath);
                try
                {
                    // Only the record's absence matters here, so a record that is already missing
                    // is ignored.
                    Model.Instance.PathController.GetFile(f).Delete();
                }
                catch (RootPathController.HubicFileNotFoundException)
                {
                }
                // The old path is queued because its local file has just been moved away. The new
                // remote name keeps the original relative directory with the conflict name, and it
                // is queued with the folder flag read before the move.
                Model.Instance.QueueSynchronization(f);
                string newRemoteName = PathUtils.Combine(PathUtils.GetDirectoryName(f.RelativePath), newName);
                Model.Instance.QueueSynchronization(new StorableObjectDescriptor(f.Container, newRemoteName, info.Folder));
                _messageDispatcher.OnNext(CoreMessage.Warning(
                    string.Format(
                        Translations.CONFLICT_DETECTED_DETAIL, PathUtils.GetFileName(ch.Source.RelativePath)),
                        CoreMessage.WellKnownMessages.SolvedConflict, ch.Source));
            }
            catch (FileSystemError ex)
            {
                if (ex.Kind == FileSystemError.ErrorKind.FileInUse)
                {
                    Log.Main.Info("Conflicting file {0} in use, will solve conflict later.", f.GetFullPath());
                }
                else Log.Main.Error("Conflict on {0} left unsolved : {1}", f.GetFullPath(), ex);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Conflict on {0} left unsolved : {1}", f.GetFullPath(), ex);
            }
        }

        /// <summary>
        /// This is an iterator, so HandleChangeConflict runs only when the caller enumerates the
        /// result, not when ProcessChange is called.
        /// </summary>
        public IEnumerable<Change> ProcessChange(Change ch)
        {
            if (ch.Action == Change.ActionType.ChangeConflict)
            {
                HandleChangeConflict(ch);
            }
            else yield return ch;
        }
    }
}
