/*
 * Drives the SWMG watermark program in-process: tests point the static Program.ConfigFilePath at a
 * settings XML in a per-test temp folder, show the Watermark form and inspect its bounds and
 * painted pixels, call the entry point with a missing file, check WordWrapHelper, and run
 * MyInstaller's Install, Commit and Uninstall against redirected environment variables. xUnit
 * makes a new instance for each test, so the constructor creates a fresh folder and Dispose
 * deletes it with everything written there.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ScreenWaterMark;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// SWMG.exe: the watermark form and its settings file, and the installer class.
    /// </summary>
    public class ScreenWaterMarkTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder for WM.xml and the installer's
        /// files.
        /// </summary>
        private readonly string m_strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ScreenWaterMarkTests()
        {
            Directory.CreateDirectory(m_strDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_strDir, true);
        }

        private string SettingsFile(string strXml)
        {
            // Every call overwrites the same WM.xml, so a test needing two settings must use them
            // one after the other.
            string strFile = Path.Combine(m_strDir, "WM.xml");
            File.WriteAllText(strFile, strXml);
            return strFile;
        }

        [Fact]
        public void Watermark_CoversTheScreenAndPaintsTheText()
        {
            // ConfigFilePath is static, so it is set before the form is created and shown.
            Program.ConfigFilePath = SettingsFile("<Watermark>TOP SECRET</Watermark>");
            using (Watermark objForm = new Watermark())
            {
                objForm.Show();
                Assert.False(objForm.IsDisposed);
                // The form must cover the whole primary screen, not just the area of its text.
                Assert.Equal(Screen.PrimaryScreen.Bounds, objForm.Bounds);

                using (Bitmap objBitmap = new Bitmap(objForm.Width, objForm.Height))
                {
                    objForm.DrawToBitmap(objBitmap, new Rectangle(Point.Empty, objForm.Size));
                    int nTextPixels = 0;
                    // Sampling every second pixel each way quarters the work: a 1920x1080 screen
                    // gives 960 x 540 = 518,400 samples, and more than 100 that differ from
                    // BackColor count as painted text.
                    for (int nX = 0; nX < objBitmap.Width; nX += 2)
                    {
                        for (int nY = 0; nY < objBitmap.Height; nY += 2)
                        {
                            if (objBitmap.GetPixel(nX, nY).ToArgb() != objForm.BackColor.ToArgb())
                            {
                                nTextPixels++;
                            }
                        }
                    }
                    Assert.True(nTextPixels > 100, nTextPixels + " text pixels");
                }
                objForm.Close();
            }
        }

        [Fact]
        public void Watermark_ClosesForEmptyTextAndProgramEndsForMissingFile()
        {
            Program.ConfigFilePath = SettingsFile("<Watermark>   </Watermark>");
            Watermark objForm = new Watermark();
            objForm.Show();
            // Whitespace-only text makes the form dispose itself during Show.
            Assert.True(objForm.IsDisposed);

            // The entry point runs on its own thread so that, if it started a message loop instead
            // of ending for the missing file, Join would time out after 20 seconds rather than
            // hang the test run.
            Thread objMain = new Thread(() => typeof(Watermark).Assembly.EntryPoint.Invoke(null, new object[] { new[] { Path.Combine(m_strDir, "missing.xml") } }));
            objMain.Start();
            Assert.True(objMain.Join(20000));
        }

        [Fact]
        public void WordWrap_WrapsAtTheWidthKeepsLongWordsWholeAndDropsEmptyText()
        {
            using (Font objFont = new Font(FontFamily.GenericMonospace, 12))
            {
                // The width is exactly that of "aaaa bbbb", so two four-letter words fit on each
                // line.
                float fWidth = TextRenderer.MeasureText("aaaa bbbb", objFont).Width;
                // The double space between bbbb and cccc yields no empty word or blank line.
                Assert.Equal(new[] { "aaaa bbbb", "cccc dddd" }, WordWrapHelper.WordWrap("aaaa bbbb  cccc dddd", fWidth, objFont));
                // A word wider than the limit stays whole on its own line instead of being split.
                Assert.Equal(new[] { "aaaa", "averyveryverylongword", "bbbb" }, WordWrapHelper.WordWrap("aaaa averyveryverylongword bbbb", fWidth, objFont));
                Assert.Empty(WordWrapHelper.WordWrap("   ", fWidth, objFont));
            }
        }

        [Fact]
        public void Installer_CommitRegistersLaunchSWM_UninstallDeletesInstallState()
        {
            // The old values are kept so that the finally block can restore them for later tests
            // in the same process.
            string strOldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string strOldPath = Environment.GetEnvironmentVariable("PATH");
            // With XDG_CONFIG_HOME set to the temp folder, the installer's log is expected under
            // Quatefen there.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_strDir);
            // Putting the repository's stubs folder first on PATH makes programs there be found
            // before any others, and registered tasks are then read from schtasks/tasks in the
            // temp folder.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Loopback.RepositoryRoot(), "stubs") + Path.PathSeparator + strOldPath);
            try
            {
                // A first install: the Quatefen folder for the log is not there yet.
                string strLogFile = Path.Combine(m_strDir, "Quatefen", "swm.log");
                string strExeDir = Path.GetDirectoryName(typeof(MyInstaller).Assembly.Location);
                string strTasks = Path.Combine(m_strDir, "schtasks", "tasks");
                MyInstaller objInstaller = new MyInstaller();
                Hashtable objState = new Hashtable();

                objInstaller.Install(objState);
                objInstaller.Commit(objState);
                Stopwatch objWatch = Stopwatch.StartNew();
                // Registration may finish after Commit returns, so the test polls every 100 ms,
                // for up to 20 seconds, for a non-empty tasks file.
                while (!(File.Exists(strTasks) && new FileInfo(strTasks).Length > 0) && objWatch.ElapsedMilliseconds < 20000)
                {
                    Thread.Sleep(100);
                }
                // The task named LaunchSWM must point at the quoted SWMG.exe path beside the
                // installer assembly, followed by one newline.
                Assert.Equal("LaunchSWM\t\"" + Path.Combine(strExeDir, "SWMG.exe") + "\"\n", File.ReadAllText(strTasks));
                Assert.Contains("appPath found: " + Path.Combine(strExeDir, "SWMG.exe"), File.ReadAllText(strLogFile));

                string strInstallState = Path.Combine(strExeDir, "SWMG.InstallState");
                File.WriteAllText(strInstallState, "");
                // Deleting the log folder checks that Uninstall can log when the folder is missing
                // again.
                Directory.Delete(Path.GetDirectoryName(strLogFile), true);
                objInstaller.Uninstall(objState);
                // Uninstall must delete the SWMG.InstallState file that sits beside the
                // executable.
                Assert.False(File.Exists(strInstallState));
                Assert.Contains("Uninstalling .InstallState file", File.ReadAllText(strLogFile));
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving the redirected values
                // for other tests.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", strOldConfig);
                Environment.SetEnvironmentVariable("PATH", strOldPath);
            }
        }
    }
}
