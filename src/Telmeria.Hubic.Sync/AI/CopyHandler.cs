/*
 * Replaces the upload of a file larger than 128 KiB with a RemoteCopy when File.FindCopyOf finds
 * an existing remote copy at another location, so the content is not transferred again. If the
 * copy found is at the same container and relative path, the upload is dropped. Smaller uploads
 * and all other actions pass through unchanged.
 */
using System;
using System.Collections.Generic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
    class CopyHandler : IPipelineElement
    {
        public IEnumerable<Change> ProcessChange(Change ch)
        {
            if (ch.Action == Change.ActionType.Upload && ch.Source.Size > 128 * 1024) // do not add remote copy for files < 128k
            {
                FrozenFile src = File.FindCopyOf(ch.Source);
                // Null means no known copy exists, so the normal upload goes ahead.
                if (src == null) yield return ch;
                else if (src.IContainer.Name == ch.Source.IContainer.Name && src.RelativePath == ch.Source.RelativePath)
                {
                    Log.Main.Info("Seems to be on sync. Drop upload for now.");
                }
                else
                {
                    Log.Main.Info("Remote copy detected between {0} and {1}", src.GetFullPath(), ch.Source.GetFullPath());
                    // The found copy becomes the source and the file to upload becomes the
                    // destination, keeping the original change's virtual, byte-delta and priority
                    // settings.
                    yield return new Change(Change.ActionType.RemoteCopy, src, ch.Source,
                            ch.IsVirtual, ch.ByteDelta, ch.IsPrioritary);
                }
            }
            else yield return ch;
        }
    }
}
