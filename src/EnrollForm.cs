using System;
using System.Collections.Generic;
using DPUruNet;

namespace DraraDor
{
    /*
     * EnrollForm
     * Captures userInfo.MinFingers fingers of a new user, shown by URUManager.Enroll
     */
    public class EnrollForm : CaptureForm
    {
        #region Members
        public string UserName;
        User m_objUser;
        #endregion

        #region Constructor
        public EnrollForm() : base("Enrollment")
        {
        }
        #endregion

        #region Methods
        protected override void OnShown(EventArgs e)
        {
            // A failure left from an earlier enrollment must not fail this one
            _sender.userInfo.lastErrorString = null;
            base.OnShown(e);
        }

        /***************
         * CaptureAll
           Captures the fingers one after another, at positions 0, 1, ..., refusing a print that is already enrolled
         ***************/
        protected override void CaptureAll()
        {
            User usr = new User(UserName, new Dictionary<int, Fmd>());
            int count = _sender.userInfo.MinFingers;
            for (int finger = 0; finger < count; finger++)
            {
                Fid fid;
                Fmd fmd = CaptureFmd(string.Format("Place finger {0} of {1} on the reader.", finger + 1, count), out fid);
                if (fmd == null)
                    return;
                if (FindEnrolled(fmd) >= 0)
                    throw new Exception("Error - This fingerprint is already enrolled.");
                usr.AddFingerToUser(finger, fmd, fid);
            }
            m_objUser = usr;
        }

        protected override void Finish(string error)
        {
            if (error != null)
                _sender.userInfo.lastErrorString = error;
            else
                _sender.userInfo.AddUser(m_objUser);
        }
        #endregion
    }
}
