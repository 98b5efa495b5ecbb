/*
 * Runs the periodic detection round on a thread-pool timer. Run reads the process configuration,
 * sorts matching local processes into a Win list and a TCP list, and records any running Mars
 * server. It then keeps, replaces or starts that server, or, when both lists are filled, writes
 * both lists to files and waits for a chooser program. Init creates the timer stopped and Start
 * arms it; Stop disposes it, and a later Start recreates it through Init. Run pauses the timer
 * while it works and re-arms it in its finally block, so rounds do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.IO;
using FrameworkCommon;

namespace SwitchWindowsService.DetectServer
{
    /// <summary>
    /// 探测服务
    /// </summary>
    class DetectorServer : IDetectorServer
    {
        /// <summary>
        /// Fires Run on a thread-pool thread; periods of Timeout.Infinite keep it stopped.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Starts unsignaled; Run resets it before launching the chooser and sets it on every exit
        /// from the wait loop.
        /// </summary>
        private AutoResetEvent autoLocker = new AutoResetEvent(false);
        /// <summary>
        /// Last running process in the round whose name is in MarsProcessName; Run ends it when a
        /// switch of protocol is needed.
        /// </summary>
        private Process MarsProcess { get; set; }
        /// <summary>
        /// Set only by MatchProcesses together with CurMarsProtol, and cleared in Run's finally
        /// block, so each round rediscovers the server from scratch.
        /// </summary>
        private bool IsMarsServerExists { get; set; } = false;
        /// <summary>
        /// Read only when IsMarsServerExists is true, so a stale value from an earlier round is
        /// never used.
        /// </summary>
        private MarsProtol CurMarsProtol { get; set; } = MarsProtol.Win;
        private bool TimerState { get; set; } = false;
        /// <summary>
        /// Comma-separated names of the helper server; a process counts as one only when its name
        /// equals one of them.
        /// </summary>
        private static readonly string MarsProcessName = "MarsServerProvider,MarsServicePro";
        /// <summary>
        /// Per-round results of MatchProcesses: a process goes into at most one of the two lists,
        /// and a Mars server process goes into neither.
        /// </summary>
        List<Process> WinMarsProcs = new List<Process>();
        List<Process> TcpMarsProcs = new List<Process>();
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            try
            {
                SystemLogCtrl.Debug("初始化定时器！");
                // Disposes any earlier timer before creating a new one, so calling Init twice
                // leaves a single timer.
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
                //初始化后停止计时器
                timer = new Timer(Run, null, Timeout.Infinite, Timeout.Infinite);
                TimerState = false;
                return true;
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 继续
        /// </summary>
        /// <returns></returns>
        public bool Continue()
        {
            try
            {
                SystemLogCtrl.Debug("暂停定时器！");
                if (timer != null)
                {
                    // Uses the same schedule as Start: the first tick comes one second later, then
                    // one every ten seconds.
                    timer.Change(1000, 10000);
                    TimerState = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// 开始
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            try
            {
                SystemLogCtrl.Debug("启动定时器！");
                // After Stop the timer is null; Init recreates it, and if Init fails the Change
                // call below throws and Start returns false.
                if (timer == null)
                {
                    Init();
                }
                // A due time of 1000 ms and a period of 10000 ms: Run first fires about 1 s later,
                // then every 10 s until paused or stopped.
                timer.Change(1000, 10000);
                TimerState = true;
                return true;
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 暂停
        /// </summary>
        /// <returns></returns>
        public bool Pause()
        {
            try
            {
                SystemLogCtrl.Debug("暂停定时器！");
                if (timer != null)
                {
                    // Both periods set to infinite keep the timer alive but stop further ticks
                    // until Continue or Start re-arms it.
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    TimerState = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// 停止
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            try
            {
                SystemLogCtrl.Debug("停止定时器!");
                if (timer != null)
                {
                    // Halts the ticks before disposing; the null timer then makes IsRunning return
                    // false and makes Continue a no-op.
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    TimerState = false;
                    timer.Dispose();
                    timer = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 判断是否正在运行
        /// </summary>
        /// <returns></returns>
        public bool IsRunning()
        {
            // A disposed timer always reports not running, whatever TimerState holds.
            if (timer == null)
            {
                return false;
            }
            return TimerState;
        }

        /// <summary>
        /// 探测主函数
        /// </summary>
        /// <param name="state"></param>
        private void Run(object state)
        {
           
            SystemLogCtrl.Debug("=====================流程开始=====================");
            try
            {
                
                //读取最新数据
                if (CommonMethod.Deserializator(ConstValue.CONFIG,out List<ProcDetectConfig> ProcDetectConfigs)&&ProcDetectConfigs.Count>0)
                {
                    // Halts further ticks while this round runs, because the chooser wait below
                    // can last far longer than the 10 s period.
                    Pause();
                    // Clears what a previous round left behind before MatchProcesses refills the
                    // lists.
                    WinMarsProcs.Clear();
                    TcpMarsProcs.Clear();
                    //1.遍历本地进程列表
                    MatchProcesses(ProcDetectConfigs);
                    //2.清理上一轮的进程信息及选择结果文件
                    InitParams();
                    //1.自身无Mars服务，由匹配集合确定
                    if (WinMarsProcs.Count == 0 && TcpMarsProcs.Count == 0)
                    {
                        SystemLogCtrl.Debug("未识别到配置的进程信息!");
                    }
                    //2.有Win匹配关系，无TCP匹配关系
                    else if (WinMarsProcs.Count > 0 && TcpMarsProcs.Count == 0)
                    {
                        SystemLogCtrl.Debug("协议为Win消息协议，且TCP消息队列为空!"); 
                        //服务存在且当前版本为Win版本
                        if (IsMarsServerExists && CurMarsProtol == MarsProtol.Win)
                        {
                            SystemLogCtrl.Debug("服务存在，且为Win消息服务，无需操作!"); 
                        }
                        else
                        {
                            // Here a server exists but reports TCP, so it is ended before the Win
                            // server starts; with no server, the server is only started.
                            if (IsMarsServerExists)
                            {
                                //揪出旧服务
                                SystemLogCtrl.Debug("服务存在，结束TCP Mars服务进程!");
                                CommonMethod.ExitProcess(MarsProcess);
                            }
                            SystemLogCtrl.Debug("启动Win Mars服务进程!");
                            CommonMethod.StartMarsServer(WinMarsProcs, MarsProtol.Win);
                        }
                    }
                    //3.有TCP匹配关系，无Win匹配关系
                    else if (TcpMarsProcs.Count > 0 && WinMarsProcs.Count == 0)
                    {
                        SystemLogCtrl.Debug("协议为TCP协议，且Win消息队列为空!"); 
                        //服务存在且当前版本为TCP版本
                        if (IsMarsServerExists && CurMarsProtol == MarsProtol.TCP)
                        {
                            SystemLogCtrl.Debug("服务存在，且为TCP消息服务，无需操作!"); 
                        }
                        else
                        {
                            // Mirror of the Win branch: an existing server with a different
                            // protocol is ended before the TCP server starts.
                            if (IsMarsServerExists)
                            {
                                //揪出旧服务
                                SystemLogCtrl.Debug("服务存在，结束Win Mars服务进程!"); 
                                CommonMethod.ExitProcess(MarsProcess);
                            }
                            SystemLogCtrl.Debug("启动TCP Mars服务进程!"); 
                            CommonMethod.StartMarsServer(TcpMarsProcs, MarsProtol.TCP);
                        }
                    }
                    //4.有Win匹配和TCP匹配
                    else
                    {
                        // Select is lazy, so MainModule and the version are read only when ToList
                        // runs below; a process that cannot be read throws there, and the round
                        // ends in the catch block.
                        var WProcessStructs = WinMarsProcs.Select(wp => new ProcessStruct
                        {
                            ProcessID = wp.Id,
                            ProcessName = wp.MainModule.ModuleName,
                            ProcessPath = wp.MainModule.FileName,
                            Protol = "Win",
                            Version = CommonMethod.GetProcessVersion(wp),
                        });
                        var TProcessStructs = TcpMarsProcs.Select(tp => new ProcessStruct
                        {
                            ProcessID = tp.Id,
                            ProcessName = tp.MainModule.ModuleName,
                            ProcessPath = tp.MainModule.FileName,
                            Protol = "TCP",
                            Version = CommonMethod.GetProcessVersion(tp),
                        });
                        // This branch neither ends nor starts a Mars server itself; it writes both
                        // lists to their files and waits for the chooser.
                        CommonMethod.Serializator(WProcessStructs.ToList(), ConstValue.WINPROC);
                        CommonMethod.Serializator(TProcessStructs.ToList(), ConstValue.TCPPROC);
                        //开始进行进程服务切换选择
                        autoLocker.Reset();
                        // Launches the chooser, which is expected to write "true" to the result
                        // file when the user is done; null when it could not be started.
                        var chooser = Interop.CreateProcess(ConstValue.CHOOSEFORM,ConstValue.RUNDIR);
                        //等待用户选择
                        while (true)
                        {
                            SystemLogCtrl.Debug("等待用户选择，进程等待！");
                            // Read before the result file, so an answer written just before the
                            // chooser ends is still seen.
                            var chooserEnded = chooser == null || chooser.HasExited;
                            // The result file was deleted by InitParams earlier in the round, so
                            // any file found here was written during this wait.
                            if (File.Exists(ConstValue.RESULT))
                            {   
                                var result= File.ReadAllText(ConstValue.RESULT);
                                // Any content other than a parsable true, including false, keeps
                                // the loop waiting while the chooser runs.
                                if (bool.TryParse(result, out bool flag) && flag)
                                {
                                    SystemLogCtrl.Debug("用户选择完成，结束等待！");
                                    // Every way out of the loop sets the event first, so the
                                    // WaitOne after the loop returns at once and resets the
                                    // auto-reset event.
                                    autoLocker.Set();
                                    break;
                                }
                            }
                            if (chooserEnded)
                            {
                                SystemLogCtrl.Warn("选择程序已退出，未完成选择，结束等待！");
                                autoLocker.Set();
                                break;
                            }
                            // Pauses about a second between polls of the chooser and the result
                            // file.
                            CommonMethod.Delay(1000, 20);
                        }
                        //阻塞等待用户选择
                        autoLocker.WaitOne();

                    }
                    // Reached after any of the four cases; an exception in any step skips it and
                    // goes to the catch block.
                    SystemLogCtrl.Debug("结束本轮探测!");
                }
                else
                {
                    SystemLogCtrl.Warn("未找到配置文件，本次探测轮空！"); 
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the finally block still re-arms the timer, so
                // detection continues on the next tick.
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
            }
            finally
            {
                // Drops process references and the server flag so that nothing from this round
                // carries into the next one.
                WinMarsProcs.Clear();
                TcpMarsProcs.Clear();
                MarsProcess = null;
                IsMarsServerExists=false;
                SystemLogCtrl.Debug("=====================结束流程=====================");
                // DInteval is in seconds: a value of 5 passes 5000 to Delay, adding that pause
                // before the timer is re-armed; zero or less adds none.
                if (ConstValue.DInteval>0)
                {
                    CommonMethod.Delay(ConstValue.DInteval*1000, 20);
                }
                // Re-arms the timer even when the round found no configuration; after a Stop the
                // timer is null and this does nothing.
                Continue();
            }
        }

        /// <summary>
        /// Deletes the list files and the result file, so that the chooser wait cannot act on an
        /// answer from an earlier round.
        /// </summary>
        private static void InitParams()
        {
            if (File.Exists(ConstValue.TCPPROC))
                File.Delete(ConstValue.TCPPROC);
            if (File.Exists(ConstValue.WINPROC))
                File.Delete(ConstValue.WINPROC);
            if (File.Exists(ConstValue.RESULT))
                File.Delete(ConstValue.RESULT);
        }

        /// <summary>
        /// 匹配进程
        /// </summary>
        /// <param name="configs"></param>
        private void MatchProcesses(List<ProcDetectConfig> configs)
        {
            try
            {
                // Snapshot of all local processes; a process started later in the round is not
                // seen until the next round.
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    //服务进程则提取当前进程版本
                    if (MarsProcessName.Split(',').Contains(process.ProcessName))
                    {
                        // A process whose name equals one of the Mars names is recorded as the
                        // server; if there are several, the last one in the snapshot wins.
                        MarsProcess = process;
                        IsMarsServerExists = true;
                        CurMarsProtol = CommonMethod.RecMarsVersion();
                        SystemLogCtrl.Debug($"存在Mars服务!{process.ProcessName}:{CurMarsProtol}"); 
                    }
                    else
                    {
                        // Matched by exact process name; only the first config entry with that
                        // name is used.
                        var config = configs.FirstOrDefault(r => r.ProcessName == process.ProcessName);
                        if (config != null)
                        {
                            var version = CommonMethod.GetProcessVersion(process);
                            // A process with no readable version always goes to the Win list,
                            // whatever its config entry says.
                            if (string.IsNullOrEmpty(version))//无法获取进程版本，则直接归为Win消息服务
                            {
                                SystemLogCtrl.Debug("WinMarsProcs.Add(" + process.ProcessName + ")");
                                WinMarsProcs.Add(process);
                            }
                            else
                            {
                                //版本号匹配
                                if (config.DetectStyle == DetectStyle.Accurate)
                                {
                                    // Only the process version is upper-cased: process "1.2.3b"
                                    // matches config "1.2.3B", but a config entry "1.2.3b" can
                                    // never match.
                                    if (version.ToUpper() == config.Version)
                                    {
                                        //按照当前进程设定好的服务进程，来控制
                                        if (config.MarsProtol == MarsProtol.TCP)
                                        {
                                            SystemLogCtrl.Debug("TcpMarsProcs.Add(" + process.ProcessName + ")");
                                            TcpMarsProcs.Add(process);
                                        }
                                        else
                                        {
                                            SystemLogCtrl.Debug("WinMarsProcs.Add(" + process.ProcessName + ")");
                                            WinMarsProcs.Add(process);
                                        }
                                    }
                                    else
                                    {
                                        // An exact-match entry with a different version falls back
                                        // to the Win list and is logged as an error.
                                        SystemLogCtrl.Error(process.MainModule.ModuleName + ":" + version + "未找到匹配关系，默认使用Win消息Mars服务");
                                        WinMarsProcs.Add(process);
                                    }
                                }
                                //大于匹配
                                else if (config.DetectStyle == DetectStyle.LargerThan)
                                {
                                    // Versions above the configured one go to TCP, others to Win;
                                    // config.MarsProtol is not consulted for this style. A style
                                    // other than Accurate or LargerThan leaves the process in
                                    // neither list.
                                    if (CommonMethod.IsLargeThan(version,config.Version))
                                    {
                                        SystemLogCtrl.Debug("TcpMarsProcs.Add(" + process.ProcessName + ")");
                                        TcpMarsProcs.Add(process);
                                    }
                                    else
                                    {
                                        SystemLogCtrl.Debug("WinMarsProcs.Add(" + process.ProcessName + ")");
                                        WinMarsProcs.Add(process);
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the scan partway through, and the lists keep only the
                // processes added before it.
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
            }
        }
    }


}
