/*
 * Windows service that opens a ServiceHost for RestService, then registers and starts a
 * DetectorServer through DetectorManager. OnStop stops the detector before closing the host. The
 * order in OnStart means a host that fails to open leaves no detector registered, and the rethrown
 * error marks the start as failed.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using FrameworkCommon;
using SwitchWindowsService.DetectServer;
using SwitchWindowsService.RestfulServer;

namespace SwitchWindowsService
{
    public class SwitchServer : ServiceBase
    {
        private ServiceHost serviceHost;

        public SwitchServer()
        {
            SystemLogCtrl.Info("初始化服务！");
            InitializeComponent();
        }
        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                serviceHost = new ServiceHost(typeof(RestService));
                serviceHost.Open();
                // Register calls Init, which creates a stopped timer; the Start call below arms
                // it. Start's false result does not fail OnStart.
                DetectorManager.Register(new DetectorServer());
                DetectorManager.Start();
            }
            catch (Exception ex)
            {
                // A failure is logged and rethrown, so the service reports that it did not start.
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
                throw;
            }
        }


        /// <summary>
        /// 停止服务
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                DetectorManager.Stop();
                // The null check covers a host that was never assigned because OnStart failed
                // before assignment.
                serviceHost?.Close();
            }
            catch (Exception ex)
            {
                // Errors while stopping are only logged, so the service still reports that it
                // stopped.
                SystemLogCtrl.Error(ex.Message, ex.StackTrace);
            }

        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // Releases the container built in InitializeComponent, then lets ServiceBase release
            // its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
