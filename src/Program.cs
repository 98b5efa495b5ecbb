/*
 * Entry point that runs SwitchServer under the Windows service controller; ServiceBase.Run blocks
 * until the service stops, and any exception is logged instead of ending the process with an
 * error.
 */
using FrameworkCommon;
using System;
using System.ServiceProcess;

namespace SwitchWindowsService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                        new SwitchServer()
                };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
            }
        }
    }
}
