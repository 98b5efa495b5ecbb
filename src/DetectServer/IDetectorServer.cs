namespace SwitchWindowsService.DetectServer
{
    /// <summary>
    /// 计划任务标准结构
    /// </summary>
    public interface IDetectorServer
    {
        /// <summary>
        /// 初始化任务
        /// </summary>
        /// <returns></returns>
        bool Init();
        /// <summary>
        /// 启动计划任务
        /// </summary>
        bool Start();
        /// <summary>
        /// 停止计划任务
        /// </summary>
        bool Stop();
        /// <summary>
        /// 暂停计划任务
        /// </summary>
        /// <returns></returns>
        bool Pause();
        /// <summary>
        /// 计划任务是否运行
        /// </summary>
        bool IsRunning();
    }
}
