/*
 * Holds one detector server in a static field and forwards the start, stop, pause and running
 * queries to it. Register ignores null, stores the instance and calls its Init; a later Register
 * replaces the held instance. With nothing registered, Start and Pause return false, Stop returns
 * true because there is nothing to stop, and IsServerRunning returns false.
 */
namespace SwitchWindowsService.DetectServer
{
    /// <summary>
    /// 计划任务管理类
    /// </summary>
    public static class DetectorManager
    {
        private static IDetectorServer server;
        /// <summary>
        /// 注册指定的计划任务
        /// </summary>
        /// <param name="detectorServer">计划任务实例</param>
        public static void Register(IDetectorServer detectorServer)
        {
            if (detectorServer!=null)
            {
                server = detectorServer;
                server.Init();
            }
        }

        /// <summary>
        /// 开启计划任务
        /// </summary>
        public static bool Start()
        {
            if (server==null)
            {
                return false;
            }
            return server.Start();
        }

        /// <summary>
        /// 停止计划任务
        /// </summary>
        public static bool Stop()
        {
            if (server == null)
            {
                return true;
            }
            return server.Stop();
        }

        /// <summary>
        /// 暂停计划任务
        /// </summary>
        /// <returns></returns>
        public static bool Pause()
        {
            if (server == null)
            {
                
                return false;
            }
            return server.Pause();
        }

        /// <summary>
        /// 判断探测服务是否开启了
        /// </summary>
        /// <returns></returns>
        public static bool IsServerRunning()
        {
            return server!=null&&server.IsRunning();
        }

  
    }
}
