/*
 * Starts the watermark app: the configuration file path comes from the first command-line
 * argument, or defaults to a file under the user's application data folder. It then opens one
 * Watermark form per screen. Forms for non-primary screens run on worker tasks, and the primary
 * screen's form runs on the main thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScreenWaterMark
{
    static class Program
    {
        /// <summary>
        /// Set in Main before any Watermark form is created; it is empty until then.
        /// </summary>
        public static string ConfigFilePath = "";
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0)
            {
                ConfigFilePath = args[0];
            }
            else
            {
                ConfigFilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quatefen"), "WM.xml");
            }
            foreach (Screen screen in Screen.AllScreens)
            {
                if (!screen.Primary)
                {
                    // Each extra form gets its own message loop on a worker thread, so these loops
                    // do not block Main or the primary form's loop below.
                    Task.Run(() =>
                     {
                         // The Manual start position makes the form use Location, which is the
                         // top-left corner of that screen's bounds.
                         Application.Run(new Watermark()
                         {
                             StartPosition = FormStartPosition.Manual,
                             Location = screen.Bounds.Location
                         });
                     });
                }
            }
            // Application.Run blocks here until the primary form closes, and then Main returns.
            Application.Run(new Watermark());
        }
    }
}
