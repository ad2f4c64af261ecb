/*
 * Declares a Windows service whose start and stop do nothing. It only sets its service name and
 * owns a component container, which it releases when disposed.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace DownloadAgent
{
    public class DummyService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public DummyService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
        }

        protected override void OnStop()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "DummyService";
        }
    }
}
