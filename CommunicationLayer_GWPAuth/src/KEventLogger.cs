/*
 * Writes timestamped lines with a severity label to a text log file, and rotates that file into
 * numbered backup copies once it reaches a set size; it can also write entries to the Windows
 * Application event log. fnLog appends under a static lock and checks the file length after each
 * line. On reaching the limit it closes the stream and passes the file to fnGetBackup, which
 * either adds a new numbered backup or, once the backup count is reached, calls
 * fnReArrangeBackUpfiles to shift the existing ones down. Set FileSizeInKb and NoOfBackups before
 * the first fnLog call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunicationLayer_GWPAuth;

namespace KSecure
{
    public class KEventLogger
    {
        private int m_nFileSizeinKB;
        private int m_nNoOfBackups;
        private string m_strLogFilePath;
        private System.IO.FileStream m_oFileStream;
        private System.IO.StreamWriter m_oStreamWriter;
        /// <summary>
        /// Counts the backups created so far. It is static, so all instances share it, and once it
        /// reaches NoOfBackups it stays there, so every later rotation rearranges the backups.
        /// </summary>
        private static int m_tnBackUpCounter = 0;
        private string m_strServiceURL = "https://gwp.service.example/gwpservice.asmx";
        private bool m_bEnableLogging = true;
        public KCommunicationKeys SecureCommunicationKeys;
        /// <summary>
        /// These values equal the Error, Warning and Information members of EventLogEntryType,
        /// which is why LogEvent can cast a severity straight to that type.
        /// </summary>
        public static int ERROR = 1;
        public static int WARNING = 2;
        public static int INFORMATION = 4;

        /// <summary>
        /// Static, so writes from all instances and threads are serialized, including the rotation
        /// step that closes and deletes the file.
        /// </summary>
        public static object m_toLock = new object();

        public KEventLogger(string strLogFilePath)
        {
            m_strLogFilePath = strLogFilePath;
            m_oFileStream = null;
            m_oStreamWriter = null;
            string boolstring = "true";
            try
            {
                m_bEnableLogging = Convert.ToBoolean(boolstring);
            }
            catch (Exception)
            { }
        }

        ~KEventLogger()
        {
            if (m_oStreamWriter != null)
            {
                m_oStreamWriter = null;
            }
        }

        /// <summary>
        /// Returns 1 on success and -1 if creating or writing the event log entry throws; a fixed
        /// prefix is added to the message first.
        /// </summary>
        private int LogEvent(string strEventText, int nLevel)
        {
            int nRetVal = 1;
            try
            {
                System.Diagnostics.EventLog oLogEvent = new System.Diagnostics.EventLog();
                oLogEvent.Source = "Application";
                strEventText = "Quatefen : " + strEventText;
                oLogEvent.WriteEntry(strEventText, (System.Diagnostics.EventLogEntryType)nLevel);
            }
            catch (Exception)
            {
                nRetVal = -1;
            }
            return nRetVal;
        }

        public static int LogEventStatic(string strEventText, int nLevel)
        {
            int nRetVal = 1;
            try
            {
                System.Diagnostics.EventLog oLogEvent = new System.Diagnostics.EventLog();
                oLogEvent.Source = "Application";
                strEventText = "Quatefen : " + strEventText;
                oLogEvent.WriteEntry(strEventText, (System.Diagnostics.EventLogEntryType)nLevel);
            }
            catch (Exception)
            {
                nRetVal = -1;
            }
            return nRetVal;
        }

        /// <summary>
        /// The stream is opened on the first call and again after each rotation. Each line holds
        /// the thread id, the date with milliseconds, the severity label and the message.
        /// Severities other than ERROR and WARNING are labelled Info.
        /// </summary>
        public void fnLog(string strMessage, int nSeverity, bool bLogEvent = false, Exception objExcp = null)
        {
            System.IO.FileInfo oFileInfo = null;
            string strMsg = "Info";
            try
            {
                if (m_bEnableLogging)
                {
                    lock (m_toLock)
                    {

                        if (m_oFileStream == null)
                        {
                            // Append mode keeps earlier content across restarts, and ReadWrite
                            // sharing lets other processes open the file while this stream holds
                            // it.
                            m_oFileStream = new System.IO.FileStream(m_strLogFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                            m_oStreamWriter = new System.IO.StreamWriter(m_oFileStream);
                            // AutoFlush makes each write reach the file, so the FileInfo length
                            // read below includes the line just written.
                            m_oStreamWriter.AutoFlush = true;
                        }

                        m_oStreamWriter.Write(System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + " ");
                        m_oStreamWriter.Write(DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "  ");
                        if (nSeverity == ERROR)
                        {
                            strMsg = "Error";
                        }
                        if (nSeverity == WARNING)
                        {
                            strMsg = "Warning";
                        }
                        m_oStreamWriter.Write(strMsg + "  ");
                        m_oStreamWriter.Write(strMessage);
                        m_oStreamWriter.WriteLine("   ");

                        // A new FileInfo is created on each call so that Length reflects the
                        // current size on disk.
                        oFileInfo = new System.IO.FileInfo(m_strLogFilePath);

                        if (fnGetMaxLengthOfFile() <= oFileInfo.Length)
                        {
                            // The stream must be closed before fnGetBackup copies and deletes the
                            // file; nulling it makes the next call reopen a fresh file.
                            m_oFileStream.Close();
                            m_oFileStream = null;
                            m_oStreamWriter = null;
                            fnGetBackup(oFileInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                oFileInfo = null;

            }
        }

        private bool fnReportException(string strMessage)
        {
            return true;
        }

        public int NoOfBackups
        {
            get { return m_nNoOfBackups; }
            set { m_nNoOfBackups = value; }
        }
        public int FileSizeInKb
        {
            get { return m_nFileSizeinKB; }
            set { m_nFileSizeinKB = value; }
        }

        public string LogFilePath
        {
            get { return m_strLogFilePath; }
            set { m_strLogFilePath = value; }
        }

        private void fnGetBackup(System.IO.FileInfo oFileInfo)
        {
            try
            {
                // With NoOfBackups 3, rotations one to three create Backup1 to Backup3, for
                // example "app.logBackup1.txt". From the fourth rotation on, the counter equals 3
                // and the existing files are shifted instead.
                if (m_tnBackUpCounter == m_nNoOfBackups)
                {
                    fnReArrangeBackUpfiles(oFileInfo);
                }
                else
                {
                    m_tnBackUpCounter++;
                    string strBackUpFileName = m_strLogFilePath + "Backup" + Convert.ToString(m_tnBackUpCounter) + ".txt";

                    if (System.IO.File.Exists(strBackUpFileName))
                    {
                        System.IO.File.Delete(strBackUpFileName);
                    }
                    // Copying and then deleting leaves no file at the log path, so the next fnLog
                    // call starts a new empty file.
                    oFileInfo.CopyTo(strBackUpFileName);
                    oFileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void fnReArrangeBackUpfiles(System.IO.FileInfo oFileInfo)
        {
            try
            {
                // Trace with NoOfBackups 3: Backup2 is copied over Backup1, then Backup3 over
                // Backup2, and the loop stops at counter 3. The current log then becomes Backup3,
                // so the oldest backup is dropped and the counter again equals NoOfBackups.
                m_tnBackUpCounter = 1;
                while (m_tnBackUpCounter < m_nNoOfBackups)
                {
                    System.IO.File.Copy(m_strLogFilePath + "Backup" + Convert.ToString(m_tnBackUpCounter + 1) + ".txt", m_strLogFilePath + "Backup" + Convert.ToString(m_tnBackUpCounter) + ".txt", true);
                    m_tnBackUpCounter++;
                }
                System.IO.File.Copy(m_strLogFilePath, m_strLogFilePath + "Backup" + Convert.ToString(m_tnBackUpCounter) + ".txt", true);
                oFileInfo.Delete();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private long fnGetMaxLengthOfFile()
        {
            try
            {
                // FileSizeInKb 100 gives a limit of 102400 bytes. With the default of 0, every
                // write meets the limit and triggers a rotation.
                return (1024 * m_nFileSizeinKB);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
