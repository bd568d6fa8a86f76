using System;
using System.Collections.Generic;
using System.IO;

namespace DeviceTorravo.Tests
{
    // New folders under the temp folder, each named after the test class; all go when the test ends.
    public abstract class TempFolders : IDisposable
    {
        readonly List<string> made = new List<string>();

        public void Dispose()
        {
            foreach (string d in made) try { Directory.Delete(d, true); } catch { }
        }

        protected string NewFolder()
        {
            string d = Path.Combine(Path.GetTempPath(), GetType().Name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            made.Add(d);
            return d;
        }
    }
}
