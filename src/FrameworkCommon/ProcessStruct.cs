/*
 * A plain data record for one process: its id, name, path, protocol and version, with no logic.
 */
namespace FrameworkCommon
{
    /// <summary>
    /// 写给选择程序的进程信息
    /// </summary>
    public class ProcessStruct
    {
        public int ProcessID { get; set; }
        public string ProcessName { get; set; }
        public string ProcessPath { get; set; }
        public string Protol { get; set; }
        public string Version { get; set; }
    }
}
