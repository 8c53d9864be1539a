// Stand-in for the rzdcxLib DICOM toolkit's application object: the log file and the timeout that
// the network calls of DCXREQ use. Both are process-wide, as the toolkit's settings are.
using System;
using System.IO;

namespace rzdcxLib
{
    public class DCXAPP
    {
        static readonly object _lock = new object();
        static StreamWriter _log;
        static LOG_LEVEL _level;
        static int _timeout = 30;

        public LOG_LEVEL LogLevel
        {
            get { return _level; }
            set { _level = value; }
        }

        /// <summary>Seconds the network calls wait for a connection or an answer.</summary>
        public int ConnectionTimeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        internal static int Timeout { get { return _timeout; } }

        public void StartLogging(string path)
        {
            lock (_lock)
            {
                StopLogging();
                _log = new StreamWriter(path, false);
            }
        }

        public void FlushLog()
        {
            lock (_lock)
                _log?.Flush();
        }

        public void StopLogging()
        {
            lock (_lock)
            {
                _log?.Dispose();
                _log = null;
            }
        }

        /// <summary>Writes a line when the level asked for covers it.</summary>
        internal static void Log(LOG_LEVEL level, string text)
        {
            lock (_lock)
                if (_log != null && level <= _level)
                    _log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level.ToString().Replace("LOG_LEVEL_", "") + " " + text);
        }
    }

    public class DCXAPPClass : DCXAPP { }
}
