/*
 * Appends log lines to a text file, creating the file and its folder if needed, and rotates the
 * file once it grows too large. Each Log call checks the size first, then writes and flushes one
 * line through a synchronized writer. Rotation closes the stream, renames the file to a single
 * backup and reopens a new file at the same path. After Dispose, Log does nothing.
 */
using System;
using System.IO;
using System.Text;

namespace Telmeria.Utility
{
    public sealed class FileLogger : ILogger
    {
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; the file is rotated once its length reaches this
        /// value.
        /// </summary>
        public const int MAX_FILESIZE = 5 * 1024 * 1024;

        string _path;
        TextWriter _writer;
        Stream _file;

        public FileLogger(string path)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.Create(path).Close();
            }

            _path = path;
            OpenLogger();
        }

        public void Log(string message, string method, LogLevel level)
        {
            // Null after Dispose, or when reopening after a failed rotation did not succeed;
            // messages are then dropped.
            if (_writer == null)
                return;

            CheckRotate();

            try
            {
                string text = "[" + level + " | " + DateTime.Now + " | " + method + "] " + message + Environment.NewLine;
                _writer.Write(text);
                _writer.Flush();
            }
            catch (Exception) { }
        }

        private void CheckRotate()
        {
            // Length is only read on seekable streams; a non-seekable stream is never rotated.
            if (!_file.CanSeek || _file.Length < MAX_FILESIZE)
                return;

            // For example "logs/app.txt" becomes "logs/app.1.txt"; an existing backup is deleted
            // first, so only one backup is kept.
            string rotateFile = Path.Combine(Path.GetDirectoryName(_path), Path.GetFileNameWithoutExtension(_path) + ".1" + Path.GetExtension(_path));

            // The stream must be closed before File.Move can move the file. If rotation fails,
            // the current file is opened again so logging goes on.
            _writer.Dispose();
            _writer = null;
            _file.Dispose();
            _file = null;

            try
            {
                if (File.Exists(rotateFile))
                    File.Delete(rotateFile);

                File.Move(_path, rotateFile);
                OpenLogger();
            }
            catch (Exception e)
            {
                // Just plain not possible to log this...

                Console.WriteLine("Failed to rotate log: " + e);
                try { OpenLogger(); } catch (Exception) { }
            }
        }

        private void OpenLogger()
        {
            // Append mode creates the file again after it was moved away, and ReadWrite sharing
            // lets others read the log while it is open.
            _file = File.Open(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = TextWriter.Synchronized(new StreamWriter(_file, Encoding.UTF8));
        }

        public void Dispose()
        {
            if (_writer != null)
                _writer.Dispose();

            if (_file != null)
                _file.Dispose();

            _writer = null;
            _file = null;
        }
    }
}
