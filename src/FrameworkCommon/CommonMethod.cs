/*
 * Shared helpers: XML load and save for any serializable type, reading and comparing file
 * versions, a blocking delay, ending a process, and launching the Mars helper. StartMarsServer and
 * RecMarsVersion share the MARSPROTOL file. The first writes the protocol name there before
 * starting MarsServerProvider, and the second reads it back, falling back to Win. Deserializator
 * and ExitProcess log caught exceptions through SystemLogCtrl, and GetProcessVersion swallows
 * them. Serializator and the file write in StartMarsServer let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace FrameworkCommon
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class CommonMethod
    {
        /// <summary>
        /// 从XML文件反序列化；文件不存在或读取失败时返回false
        /// </summary>
        public static bool Deserializator<T>(string path, out T obj)
        {
            // obj is set to default first, so every false return, including a throwing
            // deserialize, leaves it at its default value.
            obj = default(T);
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    obj = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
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
        /// 序列化为XML文件，覆盖原文件
        /// </summary>
        public static void Serializator<T>(T obj, string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }

        /// <summary>
        /// 获取进程主模块的文件版本，无法读取时返回空字符串
        /// </summary>
        public static string GetProcessVersion(Process p)
        {
            try
            {
                // MainModule throws for a process that has exited or cannot be opened; that case
                // and a null FileVersion both become an empty string.
                return p.MainModule.FileVersionInfo.FileVersion ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 版本比较：version大于baseVersion时返回true，任一无法解析时返回false
        /// </summary>
        public static bool IsLargeThan(string version, string baseVersion)
        {
            return Version.TryParse(version, out Version current)
                && Version.TryParse(baseVersion, out Version baseline)
                && current > baseline;
        }

        /// <summary>
        /// 阻塞当前线程指定毫秒数，每次休眠interval毫秒
        /// </summary>
        public static void Delay(int milliseconds, int interval)
        {
            var watch = Stopwatch.StartNew();
            // The wait advances in interval steps, so it can overshoot by up to one interval: with
            // 1000 and 300 it sleeps four times, about 1200 ms.
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// 结束进程并等待其退出
        /// </summary>
        public static void ExitProcess(Process p)
        {
            try
            {
                p.Kill();
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// 记录协议并启动对应的Mars服务，参数为协议名及其服务的客户端进程号
        /// </summary>
        public static void StartMarsServer(List<Process> procs, MarsProtol protol)
        {
            // The protocol file is written before the launch, so it names the new protocol even if
            // CreateProcess then fails.
            File.WriteAllText(ConstValue.MARSPROTOL, protol.ToString());
            // Arguments are the protocol name followed by each process id, space separated: TCP
            // with clients 10 and 20 gives "TCP 10 20", and an empty list gives just "TCP".
            var arguments = string.Join(" ", procs.Select(p => p.Id.ToString()).Prepend(protol.ToString()));
            Interop.CreateProcess(ConstValue.MARSSERVER, ConstValue.RUNDIR, arguments);
        }

        /// <summary>
        /// 读取上次启动的Mars服务协议，文件不存在或无法解析时为Win
        /// </summary>
        public static MarsProtol RecMarsVersion()
        {
            if (File.Exists(ConstValue.MARSPROTOL)
                && Enum.TryParse(File.ReadAllText(ConstValue.MARSPROTOL).Trim(), out MarsProtol protol))
            {
                return protol;
            }
            return MarsProtol.Win;
        }
    }
}
