/*
 * Sets the long-path switches and visual styles, chooses the data directory, and runs the launcher
 * form, returning 0 on a normal close and 1 after showing any startup error.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BrimeRia
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Both switches must be set before the first path API call to take effect; setting
            // each to false enables long path support.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                string dataDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BRIMERIA");
                // Only the exact three-argument form --smoke-ui --data-dir <path> is accepted, and
                // its path replaces the default under local application data; any other non-empty
                // argument list is rejected.
                bool smokeUi = args.Length == 3
                    && args[0] == "--smoke-ui"
                    && args[1] == "--data-dir";
                if (smokeUi)
                {
                    dataDirectory = Path.GetFullPath(args[2]);
                }
                else if (args.Length != 0)
                {
                    throw new ArgumentException("Launch BRIMERIA.exe without arguments to configure the game.");
                }
                using (Launcher launcher = new Launcher(dataDirectory, smokeUi))
                {
                    Application.Run(launcher);
                }
                return 0;
            }
            catch (Exception problem)
            {
                MessageBox.Show(
                    problem.Message + "\n\nClose any other launcher instance. If settings.xml is damaged, move it aside and try again.",
                    "RE:INTEGRAL startup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
