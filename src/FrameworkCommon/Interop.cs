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
        /// 在指定目录下启动程序（可带参数），失败时记录日志并返回false
        /// </summary>
        public static bool CreateProcess(string fileName, string workingDirectory, string arguments = "")
        {
            try
            {
                Process.Start(new ProcessStartInfo(fileName, arguments)
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false
                });
                return true;
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                return false;
            }
        }
    }
}
