/*
 * Wraps one Operation for the status dialog. The read-only properties read straight through to the
 * operation's change and its source. Current and Total hold the progress that Update feeds in.
 * Total starts at the source's size, and each progress setter also raises Percent when
 * ChangeProperty reports a change, so a view bound to Percent refreshes with either.
 */
using System;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.WPF.ViewModel.Status
{
    /// <summary>
    /// One running synchronization operation, as the status dialog shows it: the file, its
    /// container, the action and how much of it is done.
    /// </summary>
    public sealed class OperationStatusViewModel : AViewModel
    {
        private long _current;
        private long _total;

        public OperationStatusViewModel(Operation operation)
        {
            Operation = operation;
            var file = operation.Target.Source;
            _total = file.Size;
        }

        internal Operation Operation { get; private set; }

        public Change.ActionType Action { get { return Operation.Target.Action; } }
        public IContainer Container { get { return Operation.Target.Source.IContainer; } }
        public ContainerKind Kind { get { return Container.Kind; } }
        public string RelativePath { get { return Operation.Target.Source.RelativePath; } }
        public string Name { get { return PathUtils.GetFileName(RelativePath); } }
        /// <summary>The local file the operation reads or writes; the icon is taken from it.</summary>
        public string SourcePath { get { return Operation.Target.Source.LocalPath ?? RelativePath; } }
        public bool Folder { get { return Operation.Target.Source.Folder; } }

        public long Current
        {
            get { return _current; }
            private set { if (ChangeProperty("Current", ref _current, value)) NotifyPropertyChanged("Percent"); }
        }

        public long Total
        {
            get { return _total; }
            private set { if (ChangeProperty("Total", ref _total, value)) NotifyPropertyChanged("Percent"); }
        }

        public double Percent
        {
            // Percent is capped at 100 and is 0 while Total is not positive: 250 of 1000 gives 25,
            // 1200 of 1000 gives 100, and a Total of 0 gives 0.
            get { return _total > 0 ? Math.Min(100.0, 100.0 * _current / _total) : 0; }
        }

        internal void Update(Progress progress)
        {
            // A negative field in the report leaves its property as it was, so a report that gives
            // only Current keeps the earlier Total.
            if (progress.Total >= 0)
                Total = progress.Total;
            if (progress.Current >= 0)
                Current = progress.Current;
        }
    }
}
