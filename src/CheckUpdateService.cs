/*
 * Runs an update check through an injected IUpdateService, either blocking or through an
 * asynchronous delegate call whose result is delivered by the CheckUpdateCompleted event. Both
 * paths go through UpdateCheckWorker, which turns a service exception into an empty result and can
 * show a warning box. The asynchronous path sets IsBusy before it starts, and
 * OnCheckUpdateCompleted clears it once the handlers have run.
 */
using System;
using System.Windows.Forms;
namespace OBRODOR.Updates
{

    public class CheckUpdateService
    {
        private IUpdateService updateService;

        /// <summary>
        /// Its signature matches UpdateCheckWorker, so the worker can be started with BeginInvoke
        /// and ended in the callback.
        /// </summary>
        private delegate string UpdateCheckWorkerDelegate(string key, string version, string productId, string krs, bool showErrorMessage);
        public delegate void CheckUpdateCompletedEventHandler(string result);

        /// <summary>
        /// Event after update check.
        /// </summary>
        public event CheckUpdateCompletedEventHandler CheckUpdateCompleted;
        /// <summary>
        /// Runs on the delegate's callback thread, not the UI thread; IsBusy is cleared only after
        /// subscribers return.
        /// </summary>
        protected void OnCheckUpdateCompleted(string result)
        {
            if (CheckUpdateCompleted != null)
                CheckUpdateCompleted(result);

            this.isBusy = false;
        }



        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
        }
        private bool isBusy = false;

        public CheckUpdateService(IUpdateService updateService)
        {
            this.updateService = updateService;
        }

        /// <summary>
        /// Blocks the caller and always shows the warning box on failure.
        /// </summary>
        public string UpdateCheck(string key, string version, string productId, string krs)
        {

            return this.UpdateCheckWorker(key, version, productId, krs, true);

        }

        /// <summary>
        /// Returns an empty string at once; the real result arrives through CheckUpdateCompleted.
        /// </summary>
        public string UpdateCheckAsync(string key, string version, string productId, string krs, bool showErrorMessage)
        {
            string result = "";

            this.isBusy = true;

            UpdateCheckWorkerDelegate worker = UpdateCheckWorker;


            // The delegate itself is passed as state so the callback can call EndInvoke on it.
            worker.BeginInvoke(key, version, productId, krs, showErrorMessage, new AsyncCallback(UpdateCheckWorkerCallback), worker);

            return result;
        }

        private string UpdateCheckWorker(string key, string version, string productId, string krs, bool showErrorMessage)
        {
            string result = "NO_UPDATES";
            try
            {

                result = updateService.UpdateCheckPity(key, version, productId, krs);


            }
            catch (Exception ex)
            {
                // An empty result marks a failed check; the warning box appears only when
                // showErrorMessage is true.
                result = "";

                if (showErrorMessage)
                    MessageBox.Show(string.Format("Wystąpił błąd podczas sprawdzania aktualizacji:\n\n\"{0}\"\n\nSprawdź połączenie z internetem lub skontaktuj się z producentem oprogramowania", ex.Message), "Ostrzeżenie", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            return result;
        }

        private void UpdateCheckWorkerCallback(IAsyncResult iar)
        {

            try
            {
                UpdateCheckWorkerDelegate worker = (UpdateCheckWorkerDelegate)iar.AsyncState;

                string result = worker.EndInvoke(iar);

                this.OnCheckUpdateCompleted(result);

            }
            catch (Exception ex)
            {
                // Exceptions from EndInvoke or from a subscriber are reported as text prefixed
                // with "ERROR | " followed by the exception message.
                this.OnCheckUpdateCompleted(string.Format("ERROR | {0}", ex.Message));
            }
        }
    }
}
