using System.Collections.Generic;
using DPUruNet;

namespace DraraDor
{
    /*
     * IdentifyForm
     * Captures ReqFingerCount prints and names the enrolled user they all belong to, shown by URUManager.Identify
     */
    public class IdentifyForm : CaptureForm
    {
        #region Members
        public int ReqFingerCount;
        public bool IDFound;
        public string UserID;
        public string LastError;
        #endregion

        #region Constructor
        public IdentifyForm() : base("Identification")
        {
        }
        #endregion

        #region Methods
        /***************
         * CaptureAll
           Stops at the first print that matches nobody or another user than the prints before it
         ***************/
        protected override void CaptureAll()
        {
            List<string> userMap = _sender.userInfo.GetUserMap();
            string found = null;
            for (int print = 0; print < ReqFingerCount; print++)
            {
                Fid fid;
                Fmd fmd = CaptureFmd(string.Format("Place a finger on the reader ({0} left).", ReqFingerCount - print), out fid);
                if (fmd == null)
                    return;
                int index = FindEnrolled(fmd);
                if (index < 0 || (found != null && userMap[index] != found))
                    return;
                found = userMap[index];
            }
            UserID = found;
        }

        protected override void Finish(string error)
        {
            LastError = error;
            IDFound = error == null && UserID != null;
        }
        #endregion
    }
}
