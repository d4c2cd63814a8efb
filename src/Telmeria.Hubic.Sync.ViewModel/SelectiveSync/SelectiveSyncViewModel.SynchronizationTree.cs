using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Telmeria.Hubic.Sync.ViewModel.SelectiveSync
{
    public partial class SelectiveSyncViewModel
    {
        /// <summary>
        /// Builds the folder tree of the local folder and of the container's remote listing, as
        /// relative paths under a root node; folders at or under a stored filter are unchecked.
        /// Listing errors (NetworkError, StorageError) reach SetSynchronizationTree.
        /// </summary>
        FolderViewModel BuildSynchronizationTree()
        {
            var paths = new HashSet<string>(StringComparer.Ordinal);
            if (PlatformManager.Instance.FileSystem.Exists(_localPath))
                AddLocalFolders(_localPath, "", paths);
            foreach (var obj in Model.Instance.CurrentAccount.List(_cont.File, CancellationToken.None))
            {
                var path = obj.RelativePath.Trim('/');
                AddFolder(obj.Folder ? path : PathUtils.GetDirectoryName(path), paths);
            }

            var filters = _cont.Filters.ToList();
            var nodes = new Dictionary<string, Folder>(StringComparer.Ordinal) { { "", new Folder { Path = "", Enabled = true } } };
            // Parents come before their children once sorted by depth.
            foreach (var path in paths.OrderBy(p => p.Count(c => c == '/')).ThenBy(p => p, StringComparer.Ordinal))
            {
                bool excluded = filters.Any(f => path == f || path.StartsWith(f + "/", StringComparison.Ordinal));
                nodes[path] = nodes[PathUtils.GetDirectoryName(path)].AddChild(path, !excluded);
            }
            return new FolderViewModel(nodes[""]);
        }

        static void AddLocalFolders(string localPath, string relativePath, ISet<string> paths)
        {
            foreach (var item in PlatformManager.Instance.FileSystem.List(localPath).Where(i => i.Folder))
            {
                var path = PathUtils.Combine(relativePath, PathUtils.GetFileName(item.FullName));
                paths.Add(path);
                AddLocalFolders(item.FullName, path, paths);
            }
        }

        /// <summary>
        /// Adds a folder and its parents; a remote listing need not hold every parent folder.
        /// </summary>
        static void AddFolder(string path, ISet<string> paths)
        {
            for (; path != "" && paths.Add(path); path = PathUtils.GetDirectoryName(path))
            {
            }
        }
    }
}
