/*
 * Wraps a .NET FileSystemWatcher on one directory tree and reports every created, changed, deleted
 * or renamed path through the Changed event, normalized to Unicode form C. When a path cannot be
 * reported, or the watcher's buffer overflows, the root path is reported instead. Any other
 * watcher error tears the watcher down and starts a 30-second timer that rebuilds it until one
 * attempt succeeds; CreateWatcher and DisposeWatcher share the watcher and the timer's
 * cancellation source, and Dispose stops both.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.FileSystem
{
    public sealed class NativeFSWatcher : IFSWatcher
    {
        public event EventHandler<FileSystemChangedEventArgs> Changed;

        private string _path;
        private System.IO.FileSystemWatcher _watcher;
        private CancellationTokenSource _resumeTask;

        public NativeFSWatcher(string path)
        {
            _resumeTask = null;
            _path = path;
            CreateWatcher();
        }

        public void Dispose()
        {
            DisposeWatcher();
        }

        private void _watcher_Changed(object sender, FileSystemEventArgs evt)
        {
            try
            {
                RaiseChangedEvent(evt.FullPath);
            }
            catch (PathTooLongException)
            {
                // A path too long to handle is replaced by the watched root, so the change is
                // still reported.
                RaiseChangedEvent(_path);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Unexpected exception on {0} monitor: {1}", _path, ex);
                RaiseChangedEvent(_path);
            }
        }

        private void _watcher_Renamed(object sender, RenamedEventArgs evt)
        {
            try
            {
                // Both the old and the new path are reported, since each location has changed.
                RaiseChangedEvent(evt.OldFullPath);
                RaiseChangedEvent(evt.FullPath);
            }
            catch (PathTooLongException)
            {
                RaiseChangedEvent(_path);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Unexpected exception on {0} monitor: {1}", _path, ex);
                RaiseChangedEvent(_path);
            }
        }

        private void _watcher_Error(object sender, ErrorEventArgs e)
        {
            Exception ex = e.GetException();
            if (ex is InternalBufferOverflowException)
            {
                Log.Main.Warn("The file system watcher experienced an internal buffer overflow: " + e.GetException());
                // An overflow means individual events were lost, so the whole root is reported as
                // changed.
                RaiseChangedEvent(_path);
            }
            else
            {
                if (ex is UnauthorizedAccessException || ex is Win32Exception)
                {
                    Log.Main.Warn("Access to monitored dir {0} is not authorized, or it has been deleted: {1}", _path, ex);
                }
                else
                {
                    Log.Main.Error("The FileSystemWatcher has detected an error : " + e.GetException());
                }
                // In all cases, trash the watcher, and re-activate it later.
                DisposeWatcher();
                // The cancellation token passed to Subscribe is what stops the timer; it is
                // cancelled on the first successful rebuild or by DisposeWatcher with retries
                // stopped.
                _resumeTask = new CancellationTokenSource();
                Observable.Interval(TimeSpan.FromSeconds(30)).Subscribe(_ =>
                {
                    try
                    {
                        CreateWatcher();
                        Log.Main.Info("Watcher on {0} re-enabled.", _path);
                        if (_resumeTask != null)
                            _resumeTask.Cancel();
                        _resumeTask = null;
                    } catch {
                        // Drops the half-built watcher but keeps this timer, so the next tick
                        // tries again.
                        DisposeWatcher(false);
                    }
                }, _resumeTask.Token);
            }
        }

        private void RaiseChangedEvent(string p)
        {
            // Form C composes characters, so a letter followed by a combining accent becomes the
            // single precomposed character, giving one spelling for the same name.
            if (Changed != null)
                Changed(this, new FileSystemChangedEventArgs(p.Normalize(System.Text.NormalizationForm.FormC)));
        }

        private void CreateWatcher()
        {
            // Disposes any previous watcher, so only one is ever active; a pending resume timer is
            // kept, since the retry calls this method.
            DisposeWatcher(false);
            // Watches all names in the subtree for file name, directory name and last write
            // changes, with a 64 KB internal buffer.
            _watcher = new FileSystemWatcher
                    {
                        Filter = "*",
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName
                                       | NotifyFilters.DirectoryName
                                       | NotifyFilters.LastWrite,
                        InternalBufferSize = 64*1024,
                        Path = _path
                    };
            _watcher.Changed += _watcher_Changed;
            _watcher.Created += _watcher_Changed;
            _watcher.Deleted += _watcher_Changed;
            _watcher.Renamed += _watcher_Renamed;
            _watcher.Error += _watcher_Error;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// With stopRetries false, only the watcher is released and a pending retry timer keeps
        /// running; the default also cancels and forgets that timer.
        /// </summary>
        private void DisposeWatcher(bool stopRetries = true)
        {
            if (stopRetries && _resumeTask != null)
                _resumeTask.Cancel();
            if (stopRetries)
                _resumeTask = null;
            if (_watcher != null)
            {
                // Handlers are detached before disposal so this object receives no further events
                // from the old watcher.
                _watcher.Changed -= _watcher_Changed;
                _watcher.Created -= _watcher_Changed;
                _watcher.Deleted -= _watcher_Changed;
                _watcher.Renamed -= _watcher_Renamed;
                _watcher.Error -= _watcher_Error;
                _watcher.Dispose();
                _watcher = null;
            }
        }
    }
}
