using System;
using System.IO;

namespace FrameworkCommon
{
    /// <summary>
    /// 系统日志：每天一个文件 Log/yyyyMMdd.log，位于程序目录下
    /// </summary>
    public static class SystemLogCtrl
    {
        /// <summary>
        /// The detector logs from timer threads, so every write is taken under this lock.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// 调试日志
        /// </summary>
        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        /// <summary>
        /// 信息日志
        /// </summary>
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        /// <summary>
        /// 警告日志
        /// </summary>
        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        /// <summary>
        /// 错误日志，附带堆栈信息
        /// </summary>
        public static void Error(string message, string stackTrace = null)
        {
            Write("ERROR", string.IsNullOrEmpty(stackTrace) ? message : message + Environment.NewLine + stackTrace);
        }

        /// <summary>
        /// Appends one timestamped line; a logging failure is swallowed so it never ends the caller.
        /// </summary>
        private static void Write(string level, string message)
        {
            try
            {
                lock (locker)
                {
                    var dir = Path.Combine(ConstValue.RUNDIR, "Log");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
