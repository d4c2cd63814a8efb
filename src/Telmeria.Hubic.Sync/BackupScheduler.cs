using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// Runs each owned backup once its frequency (in seconds) has passed since its last run. One
    /// timer per backup; scheduling a backup again replaces its timer. Thread-safe.
    /// </summary>
    internal sealed class BackupScheduler : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, IDisposable> _timers = new Dictionary<string, IDisposable>();
        private bool _disposed;

        public void ScheduleAllBackups()
        {
            foreach (BackupDir backup in Model.Instance.PathController.BackupDirs)
                ScheduleNextBackup(backup);
        }

        /// <summary>
        /// Schedules the next run at the last backup (or now) plus the frequency; a backup not
        /// owned or set to Never gets no timer.
        /// </summary>
        public void ScheduleNextBackup(BackupDir backup)
        {
            if (!backup.Owned || backup.Frequency == BackupFrequency.Never)
            {
                Cancel(backup.Name);
                return;
            }
            DateTime last = backup.LastBackup.HasValue ? ToUtc(backup.LastBackup.Value) : DateTime.UtcNow;
            ScheduleBackup(backup, last + TimeSpan.FromSeconds((int)backup.Frequency));
        }

        /// <summary>
        /// Runs the backup at the given time; a time already past runs it at once.
        /// </summary>
        public void ScheduleBackup(BackupDir backup, DateTime whenUtc)
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                Cancel(backup.Name);
                Log.Main.Debug("Next backup of {0} at {1}.", backup.Name, ToUtc(whenUtc).ToLocalTime());
                _timers[backup.Name] = Scheduler.Default.Schedule(new DateTimeOffset(ToUtc(whenUtc)), () => Run(backup));
            }
        }

        private void Run(BackupDir backup)
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                _timers.Remove(backup.Name);
            }
            Model.Instance.QueueSynchronization(backup.File);
            Model.Instance.TriggerSynchronization();
        }

        private void Cancel(string name)
        {
            lock (_gate)
            {
                IDisposable timer;
                if (_timers.TryGetValue(name, out timer))
                {
                    timer.Dispose();
                    _timers.Remove(name);
                }
            }
        }

        private static DateTime ToUtc(DateTime date)
        {
            return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                foreach (IDisposable timer in _timers.Values)
                    timer.Dispose();
                _timers.Clear();
            }
        }
    }
}
