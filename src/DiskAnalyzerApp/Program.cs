using System;
using System.Windows.Forms;

namespace DiskAnalyzerApp
{
    /// <summary>
    /// Entry point class for the application
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must be called before any window is created.
            Application.SetCompatibleTextRenderingDefault(false);

            using (var disclaimerForm = new DisclaimerForm())
            {
                // The main form runs only if the disclaimer returns OK. Any other result ends the
                // application.
                if (disclaimerForm.ShowDialog() == DialogResult.OK)
                {
                    Application.Run(new Form1());
                }
            }
        }
    }
}
