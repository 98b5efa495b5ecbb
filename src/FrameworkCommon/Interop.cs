/*
 * Starts an external program in a given working directory without the shell and returns its
 * Process. If the start throws, it logs the exception and returns null instead; StartMarsServer
 * launches the Mars helper this way.
 */
using System;
using System.Diagnostics;

namespace FrameworkCommon
{
    /// <summary>
    /// 进程启动
    /// </summary>
    public static class Interop
    {
        /// <summary>
        /// 在指定目录下启动程序（可带参数），返回其进程，失败时记录日志并返回null
        /// </summary>
        public static Process CreateProcess(string fileName, string workingDirectory, string arguments = "")
        {
            try
            {
                return Process.Start(new ProcessStartInfo(fileName, arguments)
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                return null;
            }
        }
    }
}
