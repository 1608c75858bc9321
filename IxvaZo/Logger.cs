/*
 * Writes timestamped log lines to the console in a color chosen by level and, if a debug.log file
 * already exists in the app data folder, appends them to that file too. Log adds a "[HH:mm:ss]"
 * prefix, InternalLog adds the level tag and colors the console, and LogToFile does the file
 * write. LogToFile decides only once, on the first message that reaches it, whether file logging
 * is on, and caches that answer in static state. A debug.log created after that point is ignored
 * until the process restarts.
 */
using System.Diagnostics;

namespace IxvaZo
{
    public class Logger
    {
        /// <summary>
        /// Null until the first file write is tried. After that it holds whether debug.log existed
        /// at that moment.
        /// </summary>
        private static bool? m_LogToFile = null;
        private static string m_LogFilePath = null;

        /// <summary>
        /// Builds without the DEBUG symbol drop calls to this method, and the evaluation of their
        /// arguments, entirely.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogDebug(string p_Message)
        {
            Log(ELogLevel.Debug, p_Message);
        }

        [Conditional("DEBUG")]
        public static void LogDebug(Exception p_Exception)
        {
            Log(ELogLevel.Debug, p_Exception);
        }

        public static void Log(ELogLevel p_Level, string p_Message)
        {
            // A warning "x" logged at 14:05:09 reaches the console as "[Warning] [14:05:09] x"
            // once InternalLog adds the level tag.
            InternalLog(p_Level, string.Format("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss"), p_Message));
        }

        public static void Log(ELogLevel p_Level, Exception p_Exception)
        {
            InternalLog(p_Level, string.Format("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss"), p_Exception.ToString()));
        }

        private static void InternalLog(ELogLevel p_Level, string p_Message)
        {
            // Messages at Override and Verbose level are dropped here, before either the console
            // or the file sees them.
            if (p_Level == ELogLevel.Override || p_Level == ELogLevel.Verbose)
            {
                return;
            }

            ConsoleColor l_ConsolePreviousColor = Console.ForegroundColor; // Keep the color the user initialy had
            switch (p_Level)
            {
                case ELogLevel.Debug:
                    Console.ForegroundColor = ConsoleColor.Gray; break;
                case ELogLevel.Verbose:
                    Console.ForegroundColor = ConsoleColor.White; break;
                case ELogLevel.Warning:
                    Console.ForegroundColor = ConsoleColor.Blue; break;
                case ELogLevel.Error:
                    Console.ForegroundColor = ConsoleColor.Red; break;
                case ELogLevel.Success:
                    Console.ForegroundColor = ConsoleColor.Green; break;
            }

            string l_Mess = "[" + p_Level.ToString() + "] " + p_Message;
            Console.WriteLine(l_Mess);
            // The color is restored so that later console output not coming from the logger keeps
            // the user's color.
            Console.ForegroundColor = l_ConsolePreviousColor;
            LogToFile(l_Mess);
        }

        private static void LogToFile(string p_Message)
        {
            // Once file logging has been found off, the cached answer skips the file check on
            // every later message.
            if (m_LogToFile != null && !m_LogToFile.Value)
            {
                return;
            }

            if (m_LogToFile == null)
            {
                m_LogFilePath = Path.Combine(Constants.AppData, "debug.log");
                // The logger never creates debug.log. File logging happens only if the file exists
                // when the first message arrives.
                m_LogToFile = File.Exists(m_LogFilePath);
                if (!m_LogToFile.Value)
                {
                    return;
                }
            }

            // Locking on the path string keeps concurrent appends from interleaving within this
            // process.
            lock (m_LogFilePath)
            {
                try
                {
                    File.AppendAllText(m_LogFilePath, p_Message + "\n");
                }
                catch (Exception)
                {
                    // A failed write is dropped silently. The message has already gone to the
                    // console.
                    return;
                }
            }
        }
    }
}
