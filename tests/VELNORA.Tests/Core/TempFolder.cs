/*
 * Gives each test an empty folder under the system temp path, with a fresh GUID in its name, and
 * removes it with its contents on dispose.
 */
using System;
using System.IO;

namespace VELNORA.Tests.Core
{
    /// <summary>
    /// A fresh folder under the temp folder, deleted on dispose.
    /// </summary>
    sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            this.Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velnora-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Path);
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            try
            {
                // An IOException during the delete is ignored, so cleanup does not fail the test.
                Directory.Delete(this.Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
