/*
 * Writes time-stamped, level-tagged lines to one log file per day of the month, in a folder that
 * callers can set. The four public methods all feed WriteLog. It drops messages below LogLevel,
 * picks the file, and appends to it or overwrites it depending on when it was last written.
 * Settings are static and shared by all callers. Every I/O or encoding failure is swallowed, so
 * logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace FenviRix
{
    public class Log
    {
        public enum EncodeMode
        {
            SJIS,
            UTF8
        };

        /// <summary>
        /// The numeric order matters: WriteLog keeps a message only when its level is at or above
        /// LogLevel.
        /// </summary>
        public enum LogMode
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        }

        private static EncodeMode encodeMode = Log.EncodeMode.SJIS;
        /// <summary>
        /// Debug is the lowest level, so by default every message gets through.
        /// </summary>
        private static LogMode logLevel = Log.LogMode.Debug;
        public static EncodeMode Encode { get { return encodeMode; } set { encodeMode = value; } }
        public static LogMode LogLevel { get { return logLevel; } set { logLevel = value; } }
        public static string LogFolder { get { return logFolder; } set { logFolder = value; } }
        public static string LogFile { get { return logFile; } set { logFile = value; } }


        private static string logPath = "";
        /// <summary>
        /// Defaults to a Log folder under the application base directory; WriteLog creates it on
        /// each write if it is absent.
        /// </summary>
        private static string logFolder = AppDomain.CurrentDomain.BaseDirectory + "Log";
        private static string logFile = "Log";

        public static void Debug(string msg)
        {
            WriteLog(LogMode.Debug, msg);
        }

        public static void Info(string msg, Exception ex = null)
        {
            WriteLog(LogMode.Info, msg);
        }

        public static void Warning(string msg)
        {
            WriteLog(LogMode.Warning, msg);
        }

        public static void Error(string msg, Exception ex = null)
        {
            WriteLog(LogMode.Error, msg, ex);
        }

        private static void WriteLog(LogMode logMode, String msg, Exception ex = null)
        {
            bool exists = false;

            try
            {
                // For example, with LogLevel set to Warning (2), Debug (0) and Info (1) calls
                // write nothing.
                if (logLevel <= logMode)
                {
                    DateTime now = DateTime.Now;
                    Directory.CreateDirectory(logFolder);

                    // Only the day goes into the name, so on the 7th of any month the path is the
                    // folder plus Log07.log, and the same file name comes back each month.
                    logPath = logFolder + @"\" + logFile + now.ToString("dd") + ".log";

                    if (File.Exists(logPath))
                    {
                        // A file last written on another date, such as the same day a month
                        // before, is overwritten rather than appended to, so each file holds a
                        // single day.
                        if (File.GetLastWriteTime(logPath).ToString("yyyyMMdd") == now.ToString("yyyyMMdd"))
                        {
                            //same date --> append
                            exists = true;
                        }
                        else
                        {
                            //different date -> create
                            exists = false;
                        }
                    }

                    string type = "";
                    switch (logMode)
                    {
                        case LogMode.Debug:
                            type = "[Debug]";
                            break;
                        case LogMode.Info:
                            type = "[Info]";
                            break;
                        case LogMode.Warning:
                            type = "[Warning]";
                            break;
                        case LogMode.Error:
                            type = "[Error]";
                            break;
                    }

                    // The time is followed by a tab, and the tag is joined to the message with no
                    // space.
                    string log = now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + type + msg;

                    if (ex != null)
                    {
                        log += Environment.NewLine + ex.ToString();

                    }

                    StreamWriter sw = null;

                    try
                    {
                        Encoding encoding = null;
                        switch (encodeMode)
                        {
                            case EncodeMode.SJIS:
                                encoding = Encoding.GetEncoding("Shift-JIS");
                                break;
                            case EncodeMode.UTF8:
                                encoding = Encoding.UTF8;
                                break;
                        }

                        // The second argument appends when true and overwrites or creates when
                        // false.
                        sw = new StreamWriter(logPath, exists, encoding);
                        sw.WriteLine(log);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Closing in finally releases the file even when WriteLine throws.
                        if (sw != null)
                        {
                            sw.Close();
                        }
                    }
                }
            }
            catch
            {

            }

        }
    }

}
