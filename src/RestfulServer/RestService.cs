/*
 * Service class hosted by SwitchServer's ServiceHost. Each operation forwards to the static
 * DetectorManager, so remote callers control the same detector that the service registered at
 * start-up.
 */
using SwitchWindowsService.DetectServer;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SwitchWindowsService.RestfulServer
{
    public class RestService : IRestService
    {
        /// <summary>
        /// 判断探测服务是否开启
        /// </summary>
        /// <returns></returns>
        public bool IsServerRunning()
        {
            return DetectorManager.IsServerRunning();
        }

        /// <summary>
        /// 停止探测服务
        /// </summary>
        /// <returns></returns>
        public bool StopServer()
        {
            return DetectorManager.Stop();
        }

        /// <summary>
        /// 开启探测服务
        /// </summary>
        /// <returns></returns>
        public bool StartServer()
        {
            return DetectorManager.Start();
        }
    }
}
