using System;
using System.Collections.Generic;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Interface;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive;
using System.Threading;

namespace Telmeria.Hubic.Sync.ViewModel
{
    /// <summary>
    /// Compute the recursive size of a folder
    /// </summary>
    public static class FolderSizer
    {
        /// <summary>
        /// Emits each file's size, not a running total; subfolders are walked depth first. The
        /// token is checked before each entry so cancellation stops a deep walk quickly.
        /// </summary>
        private static void SizerWorker(IObserver<long> obs, IVirtualFileSystem vfs, string path, CancellationToken token)
        {
            foreach (var info in vfs.List(path))
            {
                token.ThrowIfCancellationRequested();
                if (info.Folder)
                    SizerWorker(obs, vfs, info.FullName, token);
                else
                    obs.OnNext(info.Size);
            }
        }
        
         /// <summary>
         /// Compute the number of bytes a folder and all its child document takes
         /// </summary>
         /// <param name="path">path of the folder to size</param>
         /// <returns>an observable giving the running total, completing when the folder has been fully scanned</returns>
        public static IObservable<long> SizeFolder(string path)
        {
            // Scan turns the per-file sizes into running totals. Example: files of 10, 5 and 20
            // bytes emit 10, 15, 35. An empty folder completes without emitting anything.
            return Observable.Scan(Observable.Create<long>(o =>
            {
                // Disposing the subscription cancels this token, which ends the walk on the
                // scheduler thread.
                var cancel = new System.Reactive.Disposables.CancellationDisposable();
                System.Reactive.Concurrency.DefaultScheduler.Instance.Schedule(() =>
                {
                   try
                    {
                        SizerWorker(o, PlatformManager.Instance.FileSystem, path, cancel.Token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch(Exception e)
                    {
                        o.OnError(e);
                        // Returning here ensures OnCompleted never follows OnError.
                        return;
                    }
                    o.OnCompleted();   
                });
                return cancel;
            }), (acc, val) => acc + val);
        }
    }
}
