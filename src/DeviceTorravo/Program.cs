using System;
using System.Windows.Forms;

namespace DeviceTorravo
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Options options = Options.Parse(args);
            // The self test needs no window: it writes its report and answers with the exit code.
            if (options.SelfTestFolder.Length > 0) return SelfTest.Run(options.SelfTestFolder);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (MainWindow window = new MainWindow(options))
            {
                Application.Run(window);
                // After a restart as administrator the new instance carries on; this one ends
                // without a failure.
                return window.Restarting ? 0 : window.ExitCode;
            }
        }
    }
}
