/*
 * Registers an installer whose Commit step sets up a log file under the user's application data
 * folder. If SWMG.exe sits beside the installer assembly, Commit then asks schtasks to create an
 * elevated scheduled task named LaunchSWM that runs it; otherwise it shows an error box. Uninstall
 * deletes the SWMG.InstallState file from that same folder after the base uninstall runs. Commit
 * and Uninstall each build their own logger into the shared field, and exceptions raised after the
 * base call are logged, not rethrown.
 */
using System;
using KSecure;
using System.Collections.Generic;
using System.IO;
using System.Configuration.Install;
using System.ComponentModel;

namespace ScreenWaterMark 
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling discover and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class MyInstaller : Installer
    {
        /// <summary>
        /// Assigned only inside Commit and Uninstall, each of which creates a fresh logger; the
        /// constructor and Install leave it unset.
        /// </summary>
        private KEventLogger m_EventLogger;

        public MyInstaller()
        {
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
         }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            // Exceptions raised after base.Commit are caught and logged, so they do not fail the
            // commit; exceptions from base.Commit itself still propagate.
            try
            {
                var logPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quatefen"), "swm.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                m_EventLogger = new KEventLogger(logPath);
                m_EventLogger.FileSizeInKb = 2048;
                m_EventLogger.NoOfBackups = 5;

                m_EventLogger.fnLog("Installing .InstallState file ", KEventLogger.INFORMATION, false);

                // SWMG.exe is in the Install directory
                string exePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "SWMG.exe");

                if (File.Exists(exePath))
                {
                    m_EventLogger.fnLog("appPath found: " + exePath, KEventLogger.INFORMATION, false);
                    // UseShellExecute must stay true for the runas verb to raise an elevation
                    // prompt. The path is quoted inside /TR so that a space in it does not split
                    // the task's command. /F replaces an existing LaunchSWM task so a reinstall
                    // does not fail, and /RL HIGHEST runs the tool elevated.
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "schtasks",
                        Arguments = "/Create /SC ONCE /TN \"LaunchSWM\" /TR \"\\\"" + exePath + "\\\"\" /ST 00:00 /RL HIGHEST /F",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    // Process.Start returns without waiting for schtasks, so Commit never learns
                    // whether the task was actually created.
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    // A missing executable raises no exception. It is reported only through this
                    // modal box, and Commit still completes normally.
                    System.Windows.Forms.MessageBox.Show("ERROR: Application file not found!", "Installer Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            catch (System.Exception e )
            {
                m_EventLogger.fnLog("Exception in Commit of MyInstaller, Error :  " + e.Message, KEventLogger.ERROR, false);
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // base.Uninstall runs first and outside the try, so its failures propagate, while
            // failures in the cleanup below are only logged.
            base.Uninstall(savedState);
            try
            {
                var logPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quatefen"), "swm.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                m_EventLogger = new KEventLogger(logPath);
                m_EventLogger.FileSizeInKb = 2048;
                m_EventLogger.NoOfBackups = 5;

                m_EventLogger.fnLog("Uninstalling .InstallState file ", KEventLogger.INFORMATION, false);
                // The state file is looked up beside the running installer assembly, the same
                // folder where Commit looks for SWMG.exe.
                string installStatePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "SWMG.InstallState");
                // The existence check lets a repeated uninstall pass quietly when the file is
                // already gone.
                if (File.Exists(installStatePath))
                {
                    File.Delete(installStatePath);
                }
            }
            catch (System.Exception e)
            {
                m_EventLogger.fnLog("Exception in Uninstall of MyInstaller, Error :  " + e.Message, KEventLogger.ERROR, false);
            }
        }
    }
}
