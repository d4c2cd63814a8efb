/*
 * Shows a synchronized container's folder tree as tri-state check boxes and turns the unchecked
 * folders into the container's user filters. Folder is the plain tree, and FolderViewModel wraps
 * each node and keeps parents and children consistent as boxes are toggled. SelectiveSyncViewModel
 * lists the tree off the calling thread, applies only the newest listing and holds the computed
 * filters. Apply must compute the filters from the checked tree before Save writes them, since
 * RefreshTree resets them to an empty list.
 */
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telmeria.Hubic.Sync.ViewModel.SelectiveSync
{
    public class Folder
    {
        public string Path;
        public bool Enabled;
        public List<Folder> Children;

        /// <summary>
        /// Children stays null until the first child is added, and FolderViewModel treats null as a
        /// leaf.
        /// </summary>
        public Folder AddChild(string path, bool enabled)
        {
            if (Children == null)
                Children = new List<Folder>();
            var f = new Folder() { Path = path, Enabled = enabled };
            Children.Add(f);
            return f;
        }
    }

    public class FolderViewModel : Miscellaneous.AViewModel
    {
        readonly Folder _node;
        bool _isSelected = false;
        /// <summary>
        /// Null is the mixed state, where some descendants are checked and some are not.
        /// </summary>
        bool? _activated = null;
        ReadOnlyCollection<FolderViewModel> _children = null;
        FolderViewModel _parent = null;
        public FolderViewModel(Folder f)
            :this(f, null)
        {
        }
        bool _isExpanded = true;
        /// <summary>
        /// Children are built first, each pointing back here, and then this node's state is derived
        /// from theirs: all true gives true, all false gives false, and anything else gives null.
        /// Example: children true and false give null. An empty Children list counts as all true,
        /// while a leaf keeps the value read from node.Enabled.
        /// </summary>
        public FolderViewModel(Folder node, FolderViewModel parent)
        {
            _node = node;
            _activated = node.Enabled;
            _parent = parent;
            if (node.Children != null)
            {
                _children = new ReadOnlyCollection<FolderViewModel>(_node.Children.Select(child => new FolderViewModel(child, this)).ToList());
                if (_children.Count == _children.Count(f => f._activated == true))
                    Activated = true;
                else if (_children.Count == _children.Count(f => f._activated == false))
                    Activated = false;
                else
                    Activated = null;
            }
        }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    NotifyPropertyChanged("IsExpanded");
                }
                // This runs even when the value did not change, so expanding a nested node opens
                // every ancestor up to the root.
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;
            }
        }

        public bool? Activated
        {
            get
            {
                return _activated;
            }
            set
            {
                if (_activated != value)
                {
                    // The model flag is true for the mixed state too, so a partly checked folder
                    // stays enabled in Folder.
                    _node.Enabled = value == true || value == null;
                    _activated = value;
                    NotifyPropertyChanged("Activated");
                }
                // A definite value spreads both ways: down to all descendants and up through
                // SetParentState. Setting null spreads nothing from here.
                if (_activated != null)
                {
                    SetParentState(_activated);
                    if (_children != null)
                        SetChildrenState(_children, _activated);
                }
            }
        }
        /// <summary>
        /// Writes the backing field directly, so no descendant runs the Activated setter or calls
        /// SetParentState; each still raises its own change notification.
        /// </summary>
        void SetChildrenState(IEnumerable<FolderViewModel> children, bool? activated)
        {
            foreach (var child in children)
            {
                child._activated = activated;
                child.NotifyPropertyChanged("Activated");
                if (child._children != null)
                    SetChildrenState(child._children, activated);
            }
        }
        /// <summary>
        /// Walks up one level per call. The parent takes value when every sibling now equals it,
        /// otherwise null, and the same test repeats at each ancestor. Example: with siblings A
        /// false and B true, unchecking B makes the parent false, while checking A instead makes it
        /// true.
        /// </summary>
        void SetParentState(bool? value)
        {
            _activated = value;
            _node.Enabled = value == true || value == null;
            // A parent still being built has no children yet; it reads their states once they are.
            if (_parent != null && _parent._children != null)
            {
                if (_parent._children.Count(c => c._activated == value) != _parent._children.Count)
                    _parent.SetParentState(null);
                else
                    _parent.SetParentState(value);
                _parent.NotifyPropertyChanged("Activated");
            }
        }

        public string Path
        {
            get
            {
                return _node.Path;
            }
        }

        public ReadOnlyCollection<FolderViewModel> Children
        {
            get
            {
                return _children;
            }
            set
            {
                if (_children != value)
                {
                    _children = value;
                    NotifyPropertyChanged("Children");
                }
            }
        }

        public FolderViewModel Parent
        {
            get { return _parent; }
        }
    }

    public partial class SelectiveSyncViewModel : Miscellaneous.AViewModel
    {
        ObservableCollection<FolderViewModel> _synchronizationTree;
        bool _hasFinishedListing;
        bool _hasFailedListing;
        string _statusMessage;
        bool _hasChanged;
        string _localPath;
        List<string> _userFilters;
        SynchronizedDir _cont;
        /// <summary>
        /// Generation counter for RefreshTree; a finished listing is applied only if its number
        /// still matches this one.
        /// </summary>
        int _listing;


        /// <summary>
        /// localPathOverride lets the tree be listed for a path other than the container's own.
        /// </summary>
        public SelectiveSyncViewModel(SynchronizedDir cont, string localPathOverride = null)
        {
            _localPath = localPathOverride ?? cont.LocalPath;
            _cont = cont;
            RefreshTree();
            HasChanged = false;
        }

        /// <summary>
        /// Runs as a continuation, for the latest listing only, on the synchronization context of
        /// the thread that ran RefreshTree (the view's), or on the pool when it has none. A faulted
        /// task's exceptions are all handled here; the last one's message is shown.
        /// </summary>
        void SetSynchronizationTree(Task<FolderViewModel> task)
        {
            // The other outcomes are Faulted and Canceled. A canceled task has no Exception, so
            // the message is formatted with a null detail.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                SynchronizationTree = new ObservableCollection<FolderViewModel>(new[] { task.Result });
                HasFinishedListing = true;
                StatusMessage = null;
            }
            else
            {
                string errorMessage = null;
                if (task.Exception != null)
                    task.Exception.Handle(e =>
                    {
                        // Network and storage errors are logged as warnings and use the localized
                        // message when there is one.
                        if (e is NetworkError || e is StorageError)
                        {
                            Log.Main.Warn("Got network error while trying to get folder list: {0}", e);
                            errorMessage = ((HubicException)e).LocalizedMessage ?? e.Message;
                        }
                        else
                        {
                            Log.Main.Error("Got unknown exception while trying to get folder list: {0}", e);
                            errorMessage = e.Message;
                        }
                        // Returning true marks every inner exception as handled, so Handle does
                        // not rethrow.
                        return true;
                    });
                StatusMessage = String.Format(Translations.TREEBUILD_ERROR, errorMessage);
                HasFailedListing = true;
            }
        }

        protected void RefreshTree()
        {
            HasFinishedListing = false;
            HasFailedListing = false;
            StatusMessage = Translations.TREEBUILD_IN_PROGRESS;
            SynchronizationTree = new ObservableCollection<FolderViewModel>();
            _userFilters = new List<string>();
            // The listing runs on the pool; a listing that a later refresh replaced is dropped.
            int listing = ++_listing;
            var scheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
            // The continuation runs for every outcome, faulted and canceled included, and
            // SetSynchronizationTree tells them apart.
            Task.Run(() => BuildSynchronizationTree()).ContinueWith(t => { if (listing == _listing) SetSynchronizationTree(t); }, scheduler);
        }

        public ObservableCollection<FolderViewModel> SynchronizationTree
        {
            get
            {
                return _synchronizationTree;
            }
            set
            {
                ChangeProperty("SynchronizationTree", ref _synchronizationTree, value, true);
            }
        }
        public bool HasFinishedListing
        {
            get
            {
                return _hasFinishedListing;
            }
            set
            {
                ChangeProperty("HasFinishedListing", ref _hasFinishedListing, value, true);
            }
        }

        public bool HasFailedListing
        {
            get
            {
                return _hasFailedListing;
            }
            set
            {
                ChangeProperty("HasFailedListing", ref _hasFailedListing, value, true);
            }
        }

        public string StatusMessage
        {
            get
            {
                return _statusMessage;
            }
            set
            {
                ChangeProperty("StatusMessage", ref _statusMessage, value, true);
            }
        }

        public bool HasChanged
        {
            get
            {
                return _hasChanged;
            }
            private set
            {
                ChangeProperty("HasChanged", ref _hasChanged, value, true);
            }
        }
        public string LocalPath
        {
            get
            {
                return _localPath;
            }
            set
            {
                // When ChangeProperty returns true, a new listing starts, and any listing still
                // running is dropped when it finishes.
                if (ChangeProperty("LocalPath", ref _localPath, value, true))
                    RefreshTree();
            }
        }
        /// <summary>
        /// Does nothing until a tree has loaded, since the tree holds at most the single root. It
        /// replaces any filters computed before rather than merging with them.
        /// </summary>
        public void Apply()
        {
            if (SynchronizationTree.Count > 0)
            {
                _userFilters = GetNewFiltersInternal(SynchronizationTree[0]).ToList();
                HasChanged = true;
            }
        }

        /// <summary>
        /// Writes the list from the latest Apply, or the empty list set by RefreshTree if Apply has
        /// not run since, then persists the container.
        /// </summary>
        public void Save()
        {
            _cont.ChangeFilters(_userFilters);
            _cont.Save();
        }


        /// <summary>
        /// Yields the Path of each unchecked node depth-first and still descends below it, so an
        /// unchecked folder and its unchecked descendants are all listed. Example: a checked root
        /// with A unchecked, A's child B unchecked and C checked yields A's path, then B's. Checked
        /// and mixed nodes yield nothing themselves.
        /// </summary>
        IEnumerable<string> GetNewFiltersInternal(FolderViewModel node)
        {
            if (node.Activated == false)
            {
                yield return node.Path;
            }
            if(node.Children != null)
            {
                foreach (var c in node.Children)
                    foreach (var sub in GetNewFiltersInternal(c))
                        yield return sub;
            }
        }
    }
}
