/*
 * Appends timestamped lines to a per-process log file in a Config\Logs folder beside the running
 * assembly, and moves to a new file once the current one passes the size limit. GetObject returns
 * one lazily created instance. WriteLog serializes writes with a named mutex and swallows every
 * failure, while GetLogFilePath and EnsureLongPath build the file path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PstSplit.loggers
{
    public class CLogger
    {
        private Mutex? m_objMutex = null;
        private static CLogger? m_object;
        private string m_FilePath = "";
        private string m_FileName = "";
        private string CurrentFilePath = "";
        private int m_MaxFileSize = 10485760;// 10 mb = 1024*1024*10
        private string m_JobId = "";

        /// <summary>
        /// The mutex name carries the process id, so each process gets its own mutex and file name.
        /// </summary>
        private CLogger()
        {
            int currentProcessId = Process.GetCurrentProcess().Id;

            m_FileName = $"Pprt{currentProcessId}";
            m_objMutex = new Mutex(false, "SPST" + m_FileName);
        }

        public static CLogger GetObject()
        {
            if (m_object == null)
                m_object = new CLogger();
            return m_object;
        }


        public void WriteLog(string text, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string FunName = "")
        {
            try
            {
                m_objMutex.WaitOne();
                string logEntry = string.Join(" : ", DateTime.Now.ToString("dd MM yy HH:mm:ss"), FunName, lineNumber.ToString(), text);
                
                if (string.IsNullOrEmpty(CurrentFilePath))
                    CurrentFilePath = GetLogFilePath(string.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt"));

                FileInfo fileInfo = new FileInfo(CurrentFilePath);
                if (!File.Exists(CurrentFilePath))
                {
                    File.Create(CurrentFilePath).Close();
                }
                
                // The size is checked before appending, so a file can pass the limit by one entry.
                if(fileInfo.Length > m_MaxFileSize)
                {
                    CurrentFilePath = GetLogFilePath(string.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt"));
                }

                // Each entry starts with a newline, so a new file opens with an empty line.
                File.AppendAllText(CurrentFilePath, Environment.NewLine + logEntry);
            }
            catch (Exception)
            {
                //Unable to write log as it is limited
            }
            finally
            {
                try
                {
                    // Wrapped because ReleaseMutex throws when WaitOne did not succeed.
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
        }


        public static string GetLogFilePath(string FileNameWithExtAndWithoutDir)
        {
            string LogFileFullPath = "";
            try
            {
                string LogDirPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)), "Config", "Logs");
                if (!Directory.Exists(LogDirPath))
                    Directory.CreateDirectory(LogDirPath);

                LogFileFullPath = EnsureLongPath(Path.Combine(LogDirPath, FileNameWithExtAndWithoutDir));

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // Returns an empty string on failure. WriteLog's file calls then throw and the entry
            // is dropped, and because CurrentFilePath stays empty, the next call tries again.
            return LogFileFullPath;
        }

        public static string EnsureLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            if(!Path.IsPathRooted(path))
            {
                // if it's a relative path, return as is
                return path;
            }
            
            string fullPath = Path.GetFullPath(path);

            // Example: a rooted 270-character path gets the \\?\ prefix, which lifts the
            // 260-character limit in Windows file APIs; shorter rooted paths come back in full
            // form without it.
            if (fullPath.Length >= 260 && !fullPath.StartsWith(@"\\?\"))
            {
                return @"\\?\" + fullPath;
            }

            return fullPath;
        }

    }
}
