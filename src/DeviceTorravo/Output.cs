namespace DeviceTorravo
{
    // Dateien vollständig oder gar nicht schreiben.
    internal static class Output
    {
        /// <summary>
        /// Writes the bytes as the new content of path the way the Autopilot files are written:
        /// into a helper file beside it, which then takes the target's place, so a reader never
        /// sees a half-written file. An existing file is replaced.
        /// </summary>
        public static void WriteNew(string path, byte[] bytes)
        {
            Autopilot.Replace(path, bytes);
        }
    }
}
