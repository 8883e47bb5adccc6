using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DPUruNet;

namespace DraraDor
{
    /*
     * CaptureForm
     * What EnrollForm and IdentifyForm share: a label telling the person what to do, a Cancel button, and
     * captures from _sender.CurrentReader off the UI thread, since Capture waits for a finger.
     */
    public abstract class CaptureForm : Form
    {
        #region Members
        public URUManager _sender;
        Label m_lblPrompt;
        BackgroundWorker m_objWorker;
        #endregion

        #region Constructor
        protected CaptureForm(string title)
        {
            Text = title;
            ClientSize = new Size(320, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            m_lblPrompt = new Label { Location = new Point(12, 12), Size = new Size(296, 40) };
            Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 65) };
            Controls.Add(m_lblPrompt);
            Controls.Add(btnCancel);
            CancelButton = btnCancel;

            m_objWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // An exception from CaptureAll, such as CaptureFmd's, reaches RunWorkerCompleted as
            // e.Error, and its Message becomes Done's error.
            m_objWorker.DoWork += (s, e) => CaptureAll();
            // Raised on the UI thread, since RunWorkerAsync is called from OnShown there, so the
            // label may be set.
            m_objWorker.ProgressChanged += (s, e) => m_lblPrompt.Text = (string)e.UserState;
            m_objWorker.RunWorkerCompleted += (s, e) =>
            {
                // A cancelled dialog is already closing and OnFormClosing has released the reader,
                // so neither Finish nor Done's Dispose runs.
                if (DialogResult != DialogResult.Cancel)
                    Done(e.Error == null ? null : e.Error.Message);
            };
        }
        #endregion

        #region Methods
        /***************
         * OnShown
           Opens the current reader and starts capturing
         ***************/
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Every way out of the dialog disposes the reader (Done, or OnFormClosing on cancel),
            // so the next dialog can open it again.
            Reader reader = _sender.CurrentReader;
            if (reader == null)
                Done("Error - No readers connected.");
            else if (reader.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE) != Constants.ResultCode.DP_SUCCESS)
                Done("Error - Reader could not be opened.");
            else
                m_objWorker.RunWorkerAsync();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Sets CancellationPending first, so the capture ended below comes back from
            // CaptureFmd as null rather than as an error.
            m_objWorker.CancelAsync();
            if (m_objWorker.IsBusy)
            {
                // Cancelled while capturing: Done will not run, so stop the capture and release the reader here
                _sender.CurrentReader.CancelCapture();
                _sender.CurrentReader.Dispose();
            }
            base.OnFormClosing(e);
        }

        /***************
         * Done
         * params: error
           Hands the outcome (null, or the failure's text) to Finish and closes the dialog
         ***************/
        void Done(string error)
        {
            Finish(error);
            if (_sender.CurrentReader != null)
                _sender.CurrentReader.Dispose();
            DialogResult = DialogResult.OK;
        }

        /***************
         * CaptureFmd
         * params: prompt, fid
           Runs on the worker: shows the prompt, waits for a finger and returns its ANSI Fmd and image,
           or null once the dialog is cancelled. A failure is thrown with its text.
         ***************/
        protected Fmd CaptureFmd(string prompt, out Fid fid)
        {
            m_objWorker.ReportProgress(0, prompt);
            DataResult<Fid> capture = _sender.CurrentReader.Capture();
            fid = capture.Data;
            // Checked before the result code: a cancelled capture comes back as a failure, and
            // this turns it into null rather than an exception.
            if (m_objWorker.CancellationPending)
                return null;
            if (capture.ResultCode != Constants.ResultCode.DP_SUCCESS)
                throw new Exception("Error - Capture failed: " + capture.ResultCode);
            DataResult<Fmd> fmd = FeatureExtraction.CreateFmdFromFid(fid, Constants.Formats.Fmd.ANSI);
            if (fmd.ResultCode != Constants.ResultCode.DP_SUCCESS)
                throw new Exception("Error - Feature extraction failed: " + fmd.ResultCode);
            return fmd.Data;
        }

        /***************
         * FindEnrolled
         * params: fmd
           Returns the index in userInfo.GetListOfFmds() of the enrolled print that matches fmd, or -1
         ***************/
        protected int FindEnrolled(Fmd fmd)
        {
            // View 0 of fmd is compared with every enrolled Fmd and at most one candidate is asked
            // for, so Indexes[0] is the only match.
            IdentifyResult identify = Comparison.Identify(fmd, 0, _sender.userInfo.GetListOfFmds(), 21474, 1);
            if (identify.ResultCode != Constants.ResultCode.DP_SUCCESS)
                throw new Exception("Error - Identification failed: " + identify.ResultCode);
            return identify.Indexes.Length > 0 ? identify.Indexes[0] : -1;
        }

        // Runs on the worker and captures what the dialog needs
        protected abstract void CaptureAll();

        // Runs on the UI thread when the captures are over, unless cancelled: error is null, or the failure's text
        protected abstract void Finish(string error);
        #endregion
    }
}
