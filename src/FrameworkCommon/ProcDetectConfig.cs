/*
 * Defines the detection settings that are stored as XML: a client process name, a version, whether
 * the version must match exactly or be exceeded, and the Mars protocol to use.
 */
namespace FrameworkCommon
{
    /// <summary>
    /// 探测方式：版本精确匹配或大于匹配
    /// </summary>
    public enum DetectStyle
    {
        Accurate,
        LargerThan
    }

    /// <summary>
    /// Mars服务协议：Win消息或TCP
    /// </summary>
    public enum MarsProtol
    {
        Win,
        TCP
    }

    /// <summary>
    /// 探测配置：一个客户端程序及其版本匹配规则
    /// </summary>
    public class ProcDetectConfig
    {
        public string ProcessName { get; set; }
        public string Version { get; set; }
        public DetectStyle DetectStyle { get; set; }
        public MarsProtol MarsProtol { get; set; }
    }
}
