/*
 * Shows a topmost progress window that, after CompleteProgress, advances its bar by one every 100
 * ms until it nears Maximum, then reports state 2 for Id through StartupBase.SysObj.SetState.
 * Callers set Maximum through the constructor or pgValue, and set pgStatus and Id before
 * completing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

using DalnoLio;

namespace App
{
    public partial class ProgressDialog : Window
    {
        public BackgroundWorker Worker;

        private DispatcherTimer timer = new DispatcherTimer();

        public ProgressDialog(double maximum)
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.ProgressIndicator.Maximum = maximum;
            this.ProgressIndicator.Value = 0d;
            this.Topmost = true;
            if (StartupBase.M_LAN != StringTable.GetString(6850))
            {
                this.StatusLabel.Text = StringTable.GetString(7324);
            }
            this.timer.Interval = TimeSpan.FromMilliseconds(100d);
            this.timer.Tick += new EventHandler(timer_Tick);
        }

        /// <summary>
        /// Reads and writes the bar's Maximum, not its current value.
        /// </summary>
        public double pgValue
        {
            get { return this.ProgressIndicator.Maximum; }
            set { this.ProgressIndicator.Maximum = value; }
        }

        public string pgStatus { get; set; }

        internal string Id { get; set; }

        public void SetProgress(double value)
        {
            this.Worker = new BackgroundWorker();
            this.Worker.WorkerReportsProgress = true;
            this.Worker.WorkerSupportsCancellation = true;
            this.Worker.CancelAsync();
            // Each call builds a new worker that has not been started, so IsBusy is false, the bar
            // moves to value, and pgStatus is shown if set.
            if (!this.Worker.IsBusy)
            {
                this.ProgressIndicator.Value = value;
                if (!string.IsNullOrEmpty(this.pgStatus))
                {
                    this.StatusLabel.Text = this.pgStatus;
                }
            }
        }

        internal void CompleteProgress()
        {
            SetProgress(1d);
            this.timer.Start();
            this.Show();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            SetProgress(this.ProgressIndicator.Value + 1d);
            // Stops two short of Maximum: with Maximum 10 the bar starts at 1, reaches 8 on the
            // seventh tick (about 0.7 s) and stops there.
            if (this.ProgressIndicator.Value < this.ProgressIndicator.Maximum - 2d)
            {
                return;
            }
            this.timer.Stop();
            // Detaching the handler and dropping the timer means no later tick reaches this code.
            this.timer.Tick -= new EventHandler(timer_Tick);
            this.timer = null;
            StartupBase.SysObj.SetState(this.Id, 2);
        }
    }
}
