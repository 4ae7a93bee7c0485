using System;
using System.IO;

namespace Zalnomex.VAF.Utility
{
    /// <summary>
    /// A new empty temporary file that is deleted when disposed.
    /// </summary>
    public sealed class AutoTempFile : IDisposable
    {
        public string Path { get; }

        private AutoTempFile(string path)
        {
            Path = path;
        }

        public static AutoTempFile Create()
        {
            return new AutoTempFile(System.IO.Path.GetTempFileName());
        }

        public void Dispose()
        {
            File.Delete(Path);
        }
    }
}
