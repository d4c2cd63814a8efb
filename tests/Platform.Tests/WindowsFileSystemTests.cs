/*
 * Tests WindowsFileSystem on a temporary tree, Folder/Sub/Name.txt holding "text". xUnit makes a
 * new instance for each test, so the constructor builds a fresh tree every time and Dispose
 * removes it. One test checks the FileSystemError.Kind values that failing calls raise; the other
 * checks case-insensitive path resolution, copy, move onto an existing file, Info, List and
 * recursive delete.
 */
using System;
using System.IO;
using Core.Windows;
using Telmeria.Hubic.Interface.Exceptions;
using Xunit;

namespace Platform.Tests
{
    public class WindowsFileSystemTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's tree apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wfs-" + Guid.NewGuid().ToString("N"));
        private readonly WindowsFileSystem _fs = new WindowsFileSystem();

        public WindowsFileSystemTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "Folder", "Sub"));
            File.WriteAllText(Path.Combine(_dir, "Folder", "Sub", "Name.txt"), "text");
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        private FileSystemError.ErrorKind KindOf(Action action)
        {
            // Fails the test unless the action throws a FileSystemError, and returns that error's
            // Kind.
            return Assert.Throws<FileSystemError>(action).Kind;
        }

        [Fact]
        public void Errors_CarryTheKindsTheEngineCatches()
        {
            string folder = _dir + "/Folder", file = folder + "/Sub/Name.txt";
            Assert.Equal(FileSystemError.ErrorKind.ObjectNotExists, KindOf(() => _fs.List(_dir + "/missing")));
            // A name ending in a dot is refused as an illegal name.
            Assert.Equal(FileSystemError.ErrorKind.IllegalFileName, KindOf(() => _fs.Mkdir(_dir + "/dot.")));
            // A folder that has content is refused when the second argument is false.
            Assert.Equal(FileSystemError.ErrorKind.DirectoryNotEmpty, KindOf(() => _fs.Delete(folder, false, true)));
            // Moving a file onto an existing folder's path reports that the object already exists.
            Assert.Equal(FileSystemError.ErrorKind.ObjectAlreadyExists, KindOf(() => _fs.Move(file, folder)));
            // The root path is reported as existing.
            Assert.True(_fs.Info("/").Exists);
        }

        [Fact]
        public void Operations_WorkOnLocalPaths()
        {
            string folder = _dir + "/Folder";
            // A path in a different case resolves to the casing stored on disk.
            Assert.Equal(folder + "/Sub/Name.txt", _fs.GetPhysicalPath(_dir + "/folder/SUB/name.TXT"));
            _fs.Copy(folder + "/Sub/Name.txt", folder + "/Copy.txt");
            // Moving onto an existing file succeeds and replaces it, unlike the move onto a folder
            // above.
            _fs.Move(folder + "/Copy.txt", folder + "/Sub/Name.txt");
            var info = _fs.Info(folder + "/Sub/Name.txt");
            // Size 4 is the length of "text", the content both the copy and the original hold.
            Assert.Equal(new object[] { true, false, 4L, folder + "/Sub/Name.txt" }, new object[] { info.Exists, info.Folder, info.Size, info.FullName });
            // Only Sub is listed: Copy.txt was moved away inside it.
            Assert.Single(_fs.List(folder));
            // With true as the second argument, the delete takes the folder and all of its
            // content.
            _fs.Delete(folder, true, true);
            Assert.False(Directory.Exists(folder));
        }
    }
}
