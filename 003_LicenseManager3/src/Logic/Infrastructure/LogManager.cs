/*
 * Asynchronous file logger used as a lazily created singleton. The first entry AddLog accepts sets
 * up the log folder under CommonRootFolder, deletes files older than five days, creates a
 * synchronized queue and starts a background task running InfiniteLogging. That task waits on an
 * auto-reset event, drains the queue and appends each entry to a per-day file through LogToFile.
 * GetLastRecords stops the task so the file is closed, reads it, then ResumeLogging starts a fresh
 * task. Both LogError overloads and the Exception overload of LogFatalError also raise
 * ExceptionOccured.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LicenseManager3.Logic.Helpers;

namespace LicenseManager3.Logic.Infrastructure
{
    public class ExceptionOccuredEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public ExceptionOccuredEventArgs(Exception ex)
        {
            Exception = ex;
        }
    }

    public class LogManager : ILogging
    {
        /// <summary>
        /// Lazy creates the single instance on first access to Instance, thread-safely by default.
        /// </summary>
        static readonly Lazy<LogManager> _instance = new Lazy<LogManager>(() => { return new LogManager(); });

        object _logSync = new object();
        /// <summary>
        /// Set after each enqueue and by AbortLogging. Because it is auto-reset, several signals
        /// before a wait collapse into one, which is why the worker drains the whole queue on each
        /// wake-up.
        /// </summary>
        AutoResetEvent _newLogEntry = new AutoResetEvent(false);
        public event EventHandler<ExceptionOccuredEventArgs> ExceptionOccured;

        private Queue _logQueue;
        private string _logRootPath;

        private string _currentLogFile = string.Empty;
        private StreamWriter _logStream;
        private object _logStreamSync = new object();
        private bool _abortLogging;
        private Task _loggingTask;

        public LogLevel LogLevel { get; set; } = LogLevel.Debug;
        public bool IsEnabled { get; set; } = true;
        public static LogManager Instance { get { return _instance.Value; } }

        private LogManager()
        {
        }

        public static void SystemLog(string message)
        {
            Console.WriteLine(message);
        }

        internal async Task<string> GetLastRecords(int recordCount)
        {
            //nothing is logged yet
            if (_logRootPath == null)
            {
                return string.Empty;
            }

            //while getting log files we have to abort logging
            AbortLogging();
            var result = string.Empty;
            var logFile = GetCurrentLogPath();
            var maxAttemptCount = 10;
            // A read can fail while the worker is still closing the file, so it is retried up to
            // 10 times 500 ms apart, about 5 s. If every attempt fails, an empty string is
            // returned.
            while (maxAttemptCount > 0)
            {
                try
                {
                    var lines = File.ReadAllLines(logFile, Encoding.UTF8).Reverse().Take(recordCount).ToArray();
                    result = string.Join(Environment.NewLine, lines);
                    break;
                }
                catch
                {
                    maxAttemptCount--;
                    await Task.Delay(500);
                }
            }

            ResumeLogging();
            return result;
        }

        public void AbortLogging()
        {
            _abortLogging = true;
            // Wakes the worker so it sees the flag even when the queue is empty.
            _newLogEntry.Set();
        }

        private void ResumeLogging()
        {
            //the aborted logging thread ends, and a new one takes over
            _loggingTask?.Wait();
            // The flag is cleared only after the old task has finished, otherwise that task would
            // keep running. A new task is started only if logging was ever set up.
            _abortLogging = false;
            if (_loggingTask != null)
            {
                _loggingTask = Task.Run(() => InfiniteLogging());
            }
        }

        private void InfiniteLogging()
        {
            while (true)
            {
                if (_abortLogging)
                {
                    // The closing line is written before the stream is closed, and clearing
                    // _currentLogFile makes the next LogToFile reopen the file.
                    LogToFile("Logging aborted");

                    if (_logStream != null)
                    {
                        _logStream.Close();
                        _logStream.Dispose();
                        _logStream = null;
                        _currentLogFile = string.Empty;
                    }
                    return;
                }

                try
                {
                    _newLogEntry.WaitOne();

                    LogEntry entry = null;
                    while (_logQueue.Count > 0)
                    {
                        entry = (LogEntry)_logQueue.Dequeue();

                        // Example: an entry made at 14:03:07.250 with message Started and details
                        // x becomes "[14:03:07.250] Started. x"; the level is not written.
                        var message = $"[{entry.CreatedWhen.ToString("HH:mm:ss.fff")}] {entry.Message}. {entry.Details}";

                        if (System.Diagnostics.Debugger.IsAttached)
                        {
                            Console.WriteLine(message);
                        }

                        LogToFile(message);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Critical logging problem. " + ex.Message + " " + ex.StackTrace);
                }
            }
        }

        private string GetCurrentLogPath()
        {
            // One file per local calendar day, named from the date in yyyy-MM-dd form.
            return Path.Combine(_logRootPath, $"{DateTime.Now.ToString("yyyy-MM-dd")}.log");
        }

        private void LogToFile(string message)
        {
            var newLogFile = string.Empty;
            try
            {
                newLogFile = GetCurrentLogPath();
                //Create log writer
                if (newLogFile != _currentLogFile)
                {
                    lock (_logStreamSync)
                    {
                        // Checked again inside the lock because another caller may have opened the
                        // same file while this one waited.
                        if (newLogFile != _currentLogFile)
                        {
                            if (_logStream != null)
                            {
                                _logStream.Close();
                                _logStream.Dispose();
                            }

                            // Appends to an existing file for the same day. FileShare.Read lets
                            // readers open it while it is held, and AutoFlush writes each line out
                            // right away.
                            _logStream = new StreamWriter(File.Open(newLogFile, FileMode.Append, FileAccess.Write, FileShare.Read));
                            _logStream.AutoFlush = true;
                            _currentLogFile = newLogFile;
                        }
                    }
                }

                //Log message
                _logStream.WriteLine(message);
            }
            catch (Exception ex)
            {
                // A failed write is only reported on the console, and the entry is lost.
                Console.WriteLine("Unable to write to log file " + newLogFile + ". " + GetExceptionDetails(ex));
            }
        }

        private static string GetExceptionDetails(Exception ex)
        {
            var sb = new StringBuilder();
            while (ex != null)
            {
                sb.AppendLine(ex.Message);
                sb.AppendLine("Stack: " + ex.StackTrace);
                if (ex.InnerException == null)
                {
                    break;
                }

                ex = ex.InnerException;
            }

            return sb.ToString();
        }

        public void AddLog(LogLevel level, string message, string details = null)
        {
            // Entries are dropped, not queued, while logging is disabled or aborted for
            // GetLastRecords.
            if (!IsEnabled || _abortLogging)
            {
                return;
            }

            var log = new LogEntry
            {
                Level = level,
                Message = message,
                Details = details
            };

            // Entries pass when their level value is not greater than LogLevel, so the filter
            // depends on the order of the LogLevel members.
            if (level <= LogLevel)
            {
                if (_logQueue == null)
                {
                    lock (_logSync)
                    {
                        if (_logQueue == null)
                        {
                            //set the log path
                            _logRootPath = Path.Combine(ConsoleHelper.CommonRootFolder, "Logs");
                            // Old logs are cleaned only when the folder already exists, and only
                            // during this one-time setup.
                            if (!Directory.Exists(_logRootPath))
                            {
                                Directory.CreateDirectory(_logRootPath);
                            }
                            else
                            {
                                //remove old logs
                                CleanupOldLogs(5);
                            }

                            //create the queue
                            _logQueue = Queue.Synchronized(new Queue());

                            //fire async task that will log items on separate thread
                            //make it fully async with Task.Run() so we won't wait for the task to begin
                            _loggingTask = Task.Run(() => InfiniteLogging());
                        }
                    }
                }

                //otherwise everything is set and we can now log messages
                _logQueue.Enqueue(log);
                _newLogEntry.Set();
            }
        }

        private void CleanupOldLogs(int days)
        {
            var directory = new DirectoryInfo(_logRootPath);
            var files = directory.GetFiles();
            var border = DateTime.Now.AddDays(-1 * days);
            // Compares each file's last write time with now minus days; with 5, any file last
            // written more than five days ago is deleted, whatever its name.
            foreach (var item in files.Where(item => item.LastWriteTime < border))
            {
                item.Delete();
            }
        }

        public void LogDebug(string message, string details = null)
        {
            AddLog(LogLevel.Debug, message, details);
        }

        public void LogInfo(string message, string details = null)
        {
            AddLog(LogLevel.Information, message, details);
        }

        public void LogError(string message, string details)
        {
            // The event below fires even when AddLog drops the entry because logging is disabled,
            // aborted or filtered by level.
            AddLog(LogLevel.Error, message, details);
            //tell environment that exception occured
            var ex = new Exception(message + " " + details);
            ExceptionOccured?.Invoke(this, new ExceptionOccuredEventArgs(ex));
        }

        public void LogError(string message, Exception ex)
        {
            AddLog(LogLevel.Error, message, GetExceptionDetails(ex));
            //tell environment that exception occured
            ExceptionOccured?.Invoke(this, new ExceptionOccuredEventArgs(ex));
        }

        public void LogFatalError(string message, string details)
        {
            // Unlike the other FatalError overload, this one raises no ExceptionOccured event.
            AddLog(LogLevel.FatalError, message, details);
        }

        public void LogFatalError(string message, Exception ex)
        {
            AddLog(LogLevel.FatalError, message, GetExceptionDetails(ex));
            //tell environment that exception occured
            ExceptionOccured?.Invoke(this, new ExceptionOccuredEventArgs(ex));
        }
    }
}
