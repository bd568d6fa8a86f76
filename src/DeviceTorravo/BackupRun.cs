using System;
using System.Threading;

namespace DeviceTorravo
{
    /// <summary>
    /// The worker thread writes these fields while another thread reads them, so they are volatile.
    /// </summary>
    internal class BackupRun
    {
        public volatile int Index;      // Paket, an dem gerade gearbeitet wird
        public volatile int Count;      // Pakete gesamt
        public volatile string Current = ""; // z.B. der Name des gerade gelesenen Pakets
        public volatile bool Verifying; // Prüfschritt statt Sammeln
        public volatile bool Cancel;
        public volatile bool Done;
        public volatile bool Cancelled;
        public volatile string Error = "";
        public BackupResult Result;
        public Thread Worker;
    }
}
