/*
 * Handles one transfer at a time under a lock. Start opens a new file, Chunk appends bytes whose
 * file id matches, and End keeps the file only if the byte count equals the announced size. A
 * Start while a transfer is still open discards the old partial file without raising Failed. All
 * events are raised while the lock is held.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace DormeVia.Protocol
{
    /// <summary>
    /// Saves the file that arrives as FileStart, FileChunk and FileEnd in one folder, under its bare
    /// name, never over an existing file. A file short of its size, or aborted, is deleted.
    /// </summary>
    public sealed class FileReceiver
    {
        private readonly string _folder;
        private readonly object _lock = new object();
        private FileStream? _file;
        private FileStartMsg? _current;
        private string _path = "";
        private long _got;

        public event Action<string, long, long>? Progress;   // name, got, size
        public event Action<string>? Completed;              // saved path
        public event Action<string>? Failed;                 // why

        public FileReceiver(string folder) { _folder = folder; }

        public void Start(FileStartMsg msg)
        {
            lock (_lock)
            {
                Drop(null);
                try
                {
                    Directory.CreateDirectory(_folder);
                    // GetFileName strips any folder part of the sent name, so the file lands
                    // directly in _folder.
                    var name = Path.GetFileName(msg.Name);
                    var stem = Path.GetFileNameWithoutExtension(name);
                    var ext = Path.GetExtension(name);
                    _path = Path.Combine(_folder, name);
                    // Tries the plain name, then stem (2), stem (3) and so on; for example,
                    // report.pdf becomes report (2).pdf if the first name exists, because
                    // CreateNew fails instead of overwriting.
                    for (var i = 2; ; i++)
                    {
                        try { _file = new FileStream(_path, FileMode.CreateNew, FileAccess.Write); break; }
                        catch (IOException) when (File.Exists(_path)) { _path = Path.Combine(_folder, stem + " (" + i + ")" + ext); }
                    }
                    _current = msg;
                    _got = 0;
                }
                catch (Exception ex) { Failed?.Invoke("Could not receive " + msg.Name + ": " + ex.Message); }
            }
        }

        /// <summary>[FileChunk][int32 file id][bytes].</summary>
        public void Chunk(byte[] msg)
        {
            lock (_lock)
            {
                // Chunks that carry another id, arrive before Start, or are too short to hold the
                // five-byte header are ignored.
                if (_file == null || _current == null || msg.Length < 5
                    || BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(1, 4)) != _current.Id) return;
                // The data starts after the type byte and the four-byte id.
                try { _file.Write(msg, 5, msg.Length - 5); }
                catch (IOException ex) { Drop("Could not receive " + _current.Name + ": " + ex.Message); return; }
                _got += msg.Length - 5;
                Progress?.Invoke(Path.GetFileName(_path), _got, _current.Size);
            }
        }

        public void End(FileEndMsg msg)
        {
            lock (_lock)
            {
                if (_file == null || _current == null || msg.Id != _current.Id) return;
                // Compares the bytes received with the size from FileStart; either too few or too
                // many drops the file.
                if (_got != _current.Size) { Drop(_current.Name + " arrived incomplete and was not kept."); return; }
                _file.Dispose();
                _file = null;
                _current = null;
                // Completed receives the final path, which may carry a (n) suffix.
                Completed?.Invoke(_path);
            }
        }

        /// <summary>Drops a transfer that is under way, for instance when the session ends.</summary>
        public void Abort()
        {
            lock (_lock)
                if (_current != null) Drop(_current.Name + " was cancelled.");
        }

        private void Drop(string? why)
        {
            // Does nothing when no file is open; otherwise it clears _current along with the file.
            if (_file == null) return;
            _file.Dispose();
            _file = null;
            _current = null;
            // If the delete fails with an IOException, the partial file stays on disk, but the
            // failure is still reported.
            try { File.Delete(_path); } catch (IOException) { }
            if (why != null) Failed?.Invoke(why);
        }
    }
}
