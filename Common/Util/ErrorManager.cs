/*
 * Keeps a level threshold and a list of log file paths in static state shared by all threads.
 * AddLogFile registers a path. Each LogError and LogMessage overload turns its level into an int
 * and hands it to Write with an ERROR or INFO label. Write filters by the threshold, formats one
 * line and appends it to every registered file under a single lock, swallowing file failures.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace Common.Util
{
    /// <summary>
    /// The program's log. A line is written to every registered log file when its level is at or
    /// below LogLevel (1 is the most important, 5 the most verbose, 0 turns logging off).
    /// </summary>
    public static class ErrorManager
    {
        /// <summary>
        /// INFO (3) is written at the default LogLevel of 3.
        /// </summary>
        public const int ERROR = 1;
        public const int INFO = 3;

        /// <summary>
        /// The aliases share values: SERIOUS_ERROR and ERROR log as level 1, and DESCRIBED_ERROR
        /// and RELEASE as level 2.
        /// </summary>
        public enum Level
        {
            SERIOUS_ERROR = 1,
            ERROR = 1,
            DESCRIBED_ERROR = 2,
            RELEASE = 2,
            DESCRIBED_WARN = 3,
            SEQUENCE = 4
        }

        /// <summary>
        /// Only the numbers matter; for example ecllSocket messages appear only when LogLevel is 4
        /// or more.
        /// </summary>
        public enum ECLoggingLevel
        {
            ecllError = 1,
            ecllConnection = 3,
            ecllSocket = 4
        }

        public enum LoggingLevel
        {
            LL_SEVERE = 1,
            LL_ERROR = 1,
            LL_WARNING = 2
        }

        /// <summary>
        /// With the default 3, levels 1 to 3 are written and levels 4 and 5 are dropped.
        /// </summary>
        private static int logLevel = 3;
        private static readonly ArrayList logFiles = new ArrayList();
        private static readonly object logLock = new object();

        public static int LogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }

        /// <summary>
        /// The empty append creates the file if it is missing and fails if the file can't be opened
        /// for writing. On failure the method returns false and the path is not registered. Paths
        /// are compared as exact strings, so adding the same path twice registers it once.
        /// </summary>
        public static bool AddLogFile( string fileName, string dir )
        {
            try
            {
                string path = Path.Combine( dir, fileName );
                lock( logLock )
                {
                    File.AppendAllText( path, "" );
                    if( !logFiles.Contains( path ) )
                        logFiles.Add( path );
                }
                return true;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Under the lock, the path leaves the list before the file is deleted, so a concurrent
        /// Write can't append to it and create it again between the two steps. Errors are ignored.
        /// </summary>
        public static void DeleteLogFile( string fileName, string dir )
        {
            try
            {
                string path = Path.Combine( dir, fileName );
                lock( logLock )
                {
                    logFiles.Remove( path );
                    if( File.Exists( path ) )
                        File.Delete( path );
                }
            }
            catch( Exception )
            {
            }
        }

        public static void LogError( int level, string message )
        {
            Write( level, "ERROR", message );
        }

        /// <summary>
        /// The header is prepended with no separator.
        /// </summary>
        public static void LogError( int level, string header, string message )
        {
            Write( level, "ERROR", header + message );
        }

        public static void LogError( Level level, string message )
        {
            Write( ( int ) level, "ERROR", message );
        }

        public static void LogError( ECLoggingLevel level, string message )
        {
            Write( ( int ) level, "ERROR", message );
        }

        public static void LogError( LoggingLevel level, string message )
        {
            Write( ( int ) level, "ERROR", message );
        }

        public static void LogError( SeverityType level, string message )
        {
            Write( ( int ) level, "ERROR", message );
        }

        public static void LogMessage( int level, string message )
        {
            Write( level, "INFO", message );
        }

        /// <summary>
        /// A format that string.Format rejects is logged as the raw format text.
        /// </summary>
        public static void LogMessage( int level, string format, params object[] args )
        {
            string message;
            try
            {
                message = string.Format( format, args );
            }
            catch( FormatException )
            {
                message = format;
            }
            Write( level, "INFO", message );
        }

        public static void LogMessage( Level level, string message )
        {
            Write( ( int ) level, "INFO", message );
        }

        public static void LogMessage( SeverityType level, string message )
        {
            Write( ( int ) level, "INFO", message );
        }

        private static void Write( int level, string kind, string message )
        {
            // A LogLevel of 0 or below stops all output, including level 0 or negative messages
            // that pass the first test.
            if( level > logLevel || logLevel <= 0 )
                return;

            try
            {
                // Threads without a name appear as "#" followed by their managed id.
                string threadName = Thread.CurrentThread.Name ?? ( "#" + Thread.CurrentThread.ManagedThreadId );
                // For example: a timestamp, then "[#7] INFO 3: text" and a newline.
                string line = DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) + " [" + threadName + "] " + kind + " " + level + ": " + message + Environment.NewLine;
                // Holding the lock across the whole loop keeps lines from different threads from
                // interleaving and keeps the list from changing during enumeration.
                lock( logLock )
                {
                    foreach( string path in logFiles )
                    {
                        // Each file has its own try, so one failing file doesn't stop writes to
                        // the rest.
                        try
                        {
                            File.AppendAllText( path, line );
                        }
                        catch( Exception )
                        {
                        }
                    }
                }
            }
            catch( Exception )
            {
            }
        }
    }

    /// <summary>Log levels the application passes cast to int.</summary>
    public enum LogLevels
    {
        /// <summary>
        /// DEBUG (5) is written only when LogLevel is 5 or more.
        /// </summary>
        ERROR = 1,
        ACTION = 3,
        DEBUG = 5
    }

    public enum ErrorLevels
    {
        ERROR = 1
    }

    /// <summary>
    /// Cast straight to a level: WARNING logs as 2 and DEBUG as 5.
    /// </summary>
    public enum SeverityType
    {
        ERROR = 1,
        WARNING = 2,
        DEBUG = 5
    }
}
