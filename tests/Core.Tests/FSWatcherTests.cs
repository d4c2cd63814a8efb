using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using Telmeria.Hubic.Sync.FileSystem;
using Xunit;

namespace Core.Tests
{
    public class FSWatcherTests
    {
        [Fact]
        public void WatcherComesBackAfterAFailedRetry()
        {
            string folder = Path.Combine(TestPlatform.Scratch, "watched");
            Directory.CreateDirectory(folder);
            using (var changed = new ManualResetEventSlim())
            using (var watcher = new NativeFSWatcher(folder))
            {
                watcher.Changed += (s, e) => changed.Set();
                // Mono raises no error when the folder goes away, so the error Windows would
                // report is raised on the watcher the program built.
                Directory.Delete(folder);
                var inner = typeof(NativeFSWatcher).GetField("_watcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(watcher);
                typeof(FileSystemWatcher).GetMethod("OnError", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(inner, new object[] { new ErrorEventArgs(new Win32Exception()) });

                // The retry 30 s after the error finds no folder; the folder is back for the next.
                Thread.Sleep(TimeSpan.FromSeconds(45));
                Directory.CreateDirectory(folder);
                var deadline = DateTime.Now.AddSeconds(45);
                while (!changed.Wait(1000) && DateTime.Now < deadline)
                    File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
                Assert.True(changed.IsSet);
            }
        }
    }
}
