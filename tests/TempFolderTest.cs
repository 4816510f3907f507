using System;
using System.IO;

namespace AutodeskZenlaTro.Tests
{
    /// <summary>Base of the test classes that run the engine in a temporary folder of their own, removed afterwards.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string _dir;

        protected TempFolderTest()
        {
            _dir = Path.Combine(Path.GetTempPath(), GetType().Name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
