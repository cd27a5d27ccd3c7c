using System;
using System.IO;
using Xunit;

// Windows Forms and the file watcher do not mix with tests running side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoTor.Tests
{
    /// <summary>A fresh folder for a test's files, removed afterwards.</summary>
    public sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melvotor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        /// <summary>The full path of a file in the folder.</summary>
        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
