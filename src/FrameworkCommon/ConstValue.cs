using System;
using System.Configuration;
using System.IO;

namespace FrameworkCommon
{
    /// <summary>
    /// 常量：程序目录下的配置、交换文件及外部程序路径
    /// </summary>
    public static class ConstValue
    {
        /// <summary>
        /// 程序所在目录，以目录分隔符结尾（mono-service给出的目录不带分隔符）
        /// </summary>
        public static readonly string RUNDIR = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        /// <summary>
        /// 探测配置文件（客户端程序列表），每轮探测重新读取
        /// </summary>
        public static readonly string CONFIG = RUNDIR + "ProcDetectConfig.xml";
        /// <summary>
        /// 写给选择程序的Win消息进程列表
        /// </summary>
        public static readonly string WINPROC = RUNDIR + "WinProc.xml";
        /// <summary>
        /// 写给选择程序的TCP进程列表
        /// </summary>
        public static readonly string TCPPROC = RUNDIR + "TcpProc.xml";
        /// <summary>
        /// 选择程序的结果文件
        /// </summary>
        public static readonly string RESULT = RUNDIR + "Result.txt";
        /// <summary>
        /// 选择程序（Windows下自动补全.exe）
        /// </summary>
        public static readonly string CHOOSEFORM = RUNDIR + "ChooseForm";
        /// <summary>
        /// Mars服务程序（Windows下自动补全.exe）
        /// </summary>
        public static readonly string MARSSERVER = RUNDIR + "MarsServerProvider";
        /// <summary>
        /// 记录当前Mars服务协议的文件
        /// </summary>
        public static readonly string MARSPROTOL = RUNDIR + "MarsProtol.txt";
        /// <summary>
        /// 每轮探测结束后的额外等待秒数，取自App.config的appSettings，缺省为0
        /// </summary>
        public static readonly int DInteval = int.TryParse(ConfigurationManager.AppSettings["DInteval"], out int value) ? value : 0;
    }
}
