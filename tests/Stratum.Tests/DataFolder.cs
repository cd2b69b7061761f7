using System;
using System.IO;

namespace Stratum.Tests
{
    // A data folder of the test's own, named by STRATUM_DATA while it lives, so prefs and worlds never touch the player's.
    public class DataFolder : IDisposable
    {
        /// <summary>
        /// Read in a field initializer, before the constructor sets the variable, so Dispose
        /// restores the value from before.
        /// </summary>
        readonly string _old = Environment.GetEnvironmentVariable("STRATUM_DATA");
        /// <summary>
        /// A fresh Guid, so tests running side by side never share a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "stratum-tests-" + Guid.NewGuid().ToString("N"));

        public DataFolder() => Environment.SetEnvironmentVariable("STRATUM_DATA", Folder);

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("STRATUM_DATA", _old);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
