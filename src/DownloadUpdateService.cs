/*
 * Shows a small dialog that downloads a file from a URL to a local path on a BackgroundWorker and
 * reports progress in a bar and in the title. Showing the form starts the worker. The cancel link
 * asks the worker to stop, waits, deletes the partial file and closes with Cancel. When the worker
 * finishes, the form closes with OK only if there was no error and no cancellation.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace OBRODOR.Updates
{
    public class DownloadUpdateService
    {

        public DownloadUpdateService()
        {

        }
    }

    public class FileDownloadForm : Form
    {
        /// <summary>
        /// The first call fixes startStatus, which the constructor sets to the waiting text; later
        /// progress updates append the percentage to it, e.g. startStatus followed by "42%".
        /// </summary>
        public void SetStatus(string status)
        {
            if (startStatus == "")
                startStatus = status;

            lblStatus.Text = status;
            this.Text = status;
        }

        void Start()
        {
            try
            {
                worker.RunWorkerAsync();
            }
            catch (System.Exception ex)
            {
                // Rethrows any error from RunWorkerAsync, such as starting while the worker is
                // already busy.
                throw ex;
            }
        }

        void Cancel()
        {
            worker.CancelAsync();

            // Gives DoWork a second to see CancellationPending and release the file before it is
            // deleted; the local stream is opened with FileShare.Delete, so the delete can also go
            // ahead while the stream is still open.
            System.Threading.Thread.Sleep(1000);

            System.IO.File.Delete(Path);
            this.DialogResult = DialogResult.Cancel;
        }

        private ProgressBar mainProgressBar;
        private Label lblStatus;
        private LinkLabel llCancel;
        private BackgroundWorker worker = new BackgroundWorker();
        private string startStatus = "";
        private int percent = 0;
        private string DownloadPath { get; set; }
        private string Path { get; set; }

        public FileDownloadForm(string downloadPath, string path)
        {
            this.InitializeComponent();

            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            this.DownloadPath = downloadPath;
            this.Path = path;
            this.Text = "Trwa pobieranie...Proszę czekać...";
            this.SetStatus("Trwa pobieranie...Proszę czekać...");

            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            this.llCancel.Click += new EventHandler(this.llCancel_Click);
            this.Shown += new EventHandler(this.FileDownloadForm_Shown);
        }

        private void llCancel_Click(object sender, EventArgs e)
        {
            this.Cancel();
        }

        private void FileDownloadForm_Shown(object sender, EventArgs e)
        {
            this.Start();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // OK only for a run with no error and no cancellation; every other outcome closes the
            // form with Cancel.
            this.DialogResult = e.Error == null && !e.Cancelled ? DialogResult.OK : DialogResult.Cancel;
            this.Close();
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The bar moves by the difference from the last value: going from 20 to 35 increments
            // it by 15.
            if (e.ProgressPercentage != percent)
            {
                int by = e.ProgressPercentage - percent;
                this.mainProgressBar.Increment(by);
                this.mainProgressBar.Update();
            }
            this.percent = e.ProgressPercentage;
            SetStatus(string.Format("{0}{1}%", startStatus, this.percent));
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This first request is made only to read ContentLength; the data itself comes from a
            // second connection through WebClient.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(DownloadPath));
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            response.Close();

            long length = response.ContentLength;
            long writtenSize = 0;
            using (WebClient webClient = new WebClient())
            {

                using (Stream remoteStream = webClient.OpenRead(new Uri(DownloadPath)))
                {


                    using (Stream localStream = new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.Delete))
                    {

                        int bytesRead = 0;

                        byte[] buffer = new byte[81920];
                        while ((bytesRead = remoteStream.Read(buffer, 0, buffer.Length)) > 0)
                        {

                            localStream.Write(buffer, 0, bytesRead);
                            writtenSize += bytesRead;
                            int percentComplete = 0;
                            if (length > 0)
                            {
                                // Example: 40960 of 81920 bytes gives 0.5, so 50; Min caps the
                                // value at 100. With an unknown or zero length the percentage
                                // stays 0.
                                double result = (double)writtenSize / length;
                                percentComplete = (int)Math.Min(result * 100, 100);
                            }

                            // Cancellation is checked after each chunk is written, so a cancelled
                            // run stops before it reports that chunk's progress and leaves a
                            // partial file.
                            if (this.worker.CancellationPending)
                            {
                                e.Cancel = true;
                                localStream.Dispose();

                                return;
                            }


                            worker.ReportProgress(percentComplete);
                        }
                        localStream.Close();
                    }
                    remoteStream.Close();
                }
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Lays out the fixed dialog: status label on top, progress bar below it, cancel link at
        /// the bottom right; the window has no control box and stays topmost.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainProgressBar = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.llCancel = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // mainProgressBar
            // 
            this.mainProgressBar.Location = new System.Drawing.Point(12, 37);
            this.mainProgressBar.MarqueeAnimationSpeed = 1;
            this.mainProgressBar.Name = "mainProgressBar";
            this.mainProgressBar.Size = new System.Drawing.Size(394, 23);
            this.mainProgressBar.TabIndex = 0;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(12, 9);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(394, 23);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "FileName";
            // 
            // llCancel
            // 
            this.llCancel.AutoSize = true;
            this.llCancel.Location = new System.Drawing.Point(318, 64);
            this.llCancel.Name = "llCancel";
            this.llCancel.Size = new System.Drawing.Size(88, 13);
            this.llCancel.TabIndex = 2;
            this.llCancel.TabStop = true;
            this.llCancel.Text = "Anuluj pobieranie";
            // 
            // FileDownloadForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(418, 81);
            this.ControlBox = false;
            this.Controls.Add(this.llCancel);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.mainProgressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FileDownloadForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Pobieranie pliku...";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
