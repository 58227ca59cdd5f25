using System;
using System.IO;
using System.Windows.Forms;

namespace NordaLor
{
    static class Program
    {
        /// <summary>
        /// WinForms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();

            try
            {
                string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NordaLor");
                // The logs folder is created only together with the root. A root that already
                // exists without logs is left as is.
                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                    Directory.CreateDirectory(Path.Combine(configDir, "logs"));
                }
            }
            catch (Exception ex)
            {
                // Only a warning; startup continues.
                MessageBox.Show($"Failed to create configuration directory:\n\n{ex.Message}", "Startup Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Only the first argument is checked, case-insensitively; anything else opens Form1.
            if (args.Length > 0 && string.Equals(args[0], "--elevation", StringComparison.OrdinalIgnoreCase))
            {
                Application.Run(new ElevationApprovalForm());
            }
            else if (args.Length > 0 && string.Equals(args[0], "--register-nfc", StringComparison.OrdinalIgnoreCase))
            {
                Application.Run(new NfcRegistrationForm());
            }
            else
            {
                Application.Run(new Form1());
            }
        }
    }
}
