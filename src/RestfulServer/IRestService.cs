using System.ServiceModel;
using System.ServiceModel.Web;

namespace SwitchWindowsService.RestfulServer
{
    /// <summary>
    /// 探测服务的Web控制接口，GET请求返回JSON布尔值
    /// </summary>
    [ServiceContract]
    public interface IRestService
    {
        /// <summary>
        /// 判断探测服务是否开启
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool IsServerRunning();

        /// <summary>
        /// 停止探测服务
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool StopServer();

        /// <summary>
        /// 开启探测服务
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool StartServer();
    }
}
