/*
 * Writes log lines to the console, colored by level, and appends them to a log file: one file per
 * local day on Windows and a single CeUpgrader.log on Unix. Log first filters by the LogLevel
 * flags. It then either passes the line to an inner FileLogger or formats and writes it itself,
 * under a lock shared by every instance. The file writer is chosen once, in the constructor, from
 * the running platform.
 */
using System;
using System.IO;
using CeUpgraderCommon;

namespace CeUpgrader.Logger
{
    internal class FileLogger : ILogger
    {
        /// <summary>
        /// Static, so console color changes, console lines and file appends from all instances
        /// never interleave.
        /// </summary>
        private static readonly object locker = new object();

        private readonly FileLogger _innerLogger;
        
        /// <summary>
        /// Starts with all seven levels enabled; each level is its own flag, so a level is turned
        /// off by clearing its bit.
        /// </summary>
        private LogLevel _logLevel = LogLevel.INFO | LogLevel.WARNING | LogLevel.ERROR | LogLevel.DEBUG
                                     | LogLevel.FATAL | LogLevel.MESSAGE | LogLevel.TRACE;
        public LogLevel LogLevel { get => _logLevel;
            // Setting the level also sets it on the inner logger, so both filters stay the same.
            internal set
            {
                if (_innerLogger != null)
                {
                    _innerLogger.LogLevel = value;
                }
                _logLevel = value;
            }
        }
        
        public string SourceName { get; private set; }

        private Action<string> _innerFileLogger;

        public FileLogger(string sourceName, FileLogger innerLogger = null)
        {
            this.SourceName = sourceName;
            _innerLogger = innerLogger;

            if (CheckOS(Environment.OSVersion))
            {
                _innerFileLogger = WindowsFileLog;
            }
            else
            {
                _innerFileLogger = UnixFileLog;
            }
        }

        /// <summary>
        /// Only PlatformID.Unix selects the Unix writer; every other platform, including unknown
        /// ones, gets the Windows writer.
        /// </summary>
        private static bool CheckOS(OperatingSystem os)
        {
            switch (os.Platform)
            {
                case PlatformID.Win32NT:
                    return true;
                case PlatformID.Unix:
                    return false;
                default:
                    return true;
            }
        }

        public void Log<T>(T line, LogLevel logLevel)
        {
            
            // HasFlag needs every bit of logLevel to be set, so a combined value passes only when
            // all of its levels are enabled.
            if (!LogLevel.HasFlag(logLevel))
            {
                return;
            }
            // With an inner logger, the line is filtered again by the inner logger's level and
            // written under the inner logger's SourceName.
            if (_innerLogger != null)
            {
                _innerLogger.Log(line, logLevel);
                return;
                
            }
            LocalLog(line, logLevel, _innerFileLogger);
        }

        private void LocalLog<T>(T line, LogLevel logLevel, Action<string> fileLog)
        {
            lock (locker)
            {
                // Any console or file error is swallowed, so a failing write never reaches the
                // caller; finally puts the console color back.
                try
                {
                    Console.ForegroundColor = GetConsoleColor(logLevel);

                    // Example: source Flasher at level WARNING gives "12:00:00.000 [WARNING]
                    // Flasher => text"; with an empty SourceName the name and arrow are left out.
                    var message = $"{DateTime.Now:HH:mm:ss.fff} {GetPrefix(logLevel)} " +
                                  $"{(string.IsNullOrEmpty(SourceName) ? string.Empty : SourceName + " =>")} {line}";
                    Console.WriteLine(message);
                    fileLog(message);
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    Console.ResetColor();
                }
            }
        }


        private void UnixFileLog(string message)
        {
            using StreamWriter sw = File.AppendText(Path.Combine(DirectoryPaths.UnixLogsDir, "CeUpgrader.log"));
            sw.WriteLine(message);
        }

        /// <summary>
        /// Creates the log folder when it is absent, then appends to a file named after the current
        /// local day.
        /// </summary>
        private void WindowsFileLog(string message)
        {
            if (!Directory.Exists(DirectoryPaths.WinLogsDir))
            {
                Directory.CreateDirectory(DirectoryPaths.WinLogsDir);
            }
            using StreamWriter sw = File.AppendText(Path.Combine(DirectoryPaths.WinLogsPath, $"{DateTime.Now:dd.MM.yyyy}.log"));
            sw.WriteLine(message);
        }

        private ConsoleColor GetConsoleColor(LogLevel logLevel)
        {
            // Matches one level at a time; INFO, MESSAGE and combined flags all show in gray.
            return logLevel switch
            {
                LogLevel.WARNING => ConsoleColor.DarkYellow,
                LogLevel.ERROR => ConsoleColor.Red,
                LogLevel.DEBUG => ConsoleColor.Cyan,
                LogLevel.FATAL => ConsoleColor.Magenta,
                LogLevel.TRACE => ConsoleColor.DarkMagenta,
                _ => ConsoleColor.Gray
            };
        }

        private string GetPrefix(LogLevel logLevel)
        {
            // Combined flags and unknown values get an empty prefix.
            return logLevel switch
            {
                LogLevel.INFO => "[INFO]",
                LogLevel.WARNING => "[WARNING]",
                LogLevel.ERROR => "[ERROR]",
                LogLevel.DEBUG => "[DEBUG]",
                LogLevel.MESSAGE => "[MSG]",
                LogLevel.FATAL => "[FATAL]",
                LogLevel.TRACE => "[TRACE]",
                _ => string.Empty
            };
        }
    }
}
