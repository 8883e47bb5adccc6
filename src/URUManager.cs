/*
 * Wraps the DPUruNet fingerprint SDK in one COM-visible object that picks and queries readers,
 * runs enrollment and identification dialogs, and keeps enrolled users' templates and images in
 * memory through a UserInfo instance. Readers are looked up fresh from ReaderCollection by serial
 * number, or taken from CurrentReader when the ID is empty, then opened in cooperative mode and
 * disposed when the method finishes. Most public methods reset the last-error pair on entry, catch
 * SDK and general exceptions, and report failure through a negative code, an error string or the
 * "!!ERROR!!" sentinel. Callers then read GetLastError, GetLastErrorString or HasError. Callers
 * pass 1-based finger positions, and the code subtracts one before it stores or looks up data in a
 * User's 0-based dictionaries.
 */
using System;
using System.IO;
using System.Text;
using DPUruNet;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DraraDor
{
    /// <summary>
    /// ComVisible exposes the public members to COM clients. All user data and the current reader
    /// live in instance fields, so each manager instance keeps its own set of users.
    /// </summary>
    [Serializable, ComVisible(true)]
    public class URUManager
    {
        #region Members

        bool reset; //Clear registered users and close devices
        /// <summary>
        /// Set by LoadDefaultReader or SelectReader and used by the reader methods whenever they
        /// get an empty reader ID; it is stored unopened, and each method opens it before use.
        /// </summary>
        Reader currentReader;
        Dictionary<int, Fmd> fmds = new Dictionary<int, Fmd>();

        /// <summary>
        /// In-memory store of enrolled users; the enroll and identify dialogs receive this manager
        /// through their _sender field.
        /// </summary>
        public UserInfo userInfo;
        EnrollForm m_objEnroller;
        IdentifyForm m_objIdentifier;
        /// <summary>
        /// Zero means success; methods set negative codes such as -9003 for an unknown user, -9005
        /// for SDK or device problems, -9007 for general exceptions and -9008 to -9014 for template
        /// and enrollment outcomes.
        /// </summary>
        int m_intLastError;
        string m_strLastError = "Success";

        public delegate void WriteLog(string data);
        public bool Reset
        {
            get { return reset; }
            set { reset = value; }
        }
        public Reader CurrentReader
        {
            get { return currentReader; }
            set { currentReader = value; }
        }
        public Dictionary<int, Fmd> Fmds
        {
            get { return fmds; }
            set { fmds = value; }
        }
        #endregion

        #region Error handling
        /// <summary>
        /// Records any non-SDK exception as -9007 and builds a carriage-return separated report of
        /// message, source, stack trace and target site.
        /// </summary>
        private void handleException(Exception ex)
        {
            m_intLastError = -9007;
            m_strLastError = "\rMESSAGE: "; m_strLastError += ex.Message;
            m_strLastError += "\rSOURCE: "; m_strLastError += ex.Source;
            m_strLastError += "\rSTACK TRACE: "; m_strLastError += ex.StackTrace;
            m_strLastError += "\rTARGET SITE: "; m_strLastError += ex.TargetSite.ToString();

        }

        /// <summary>
        /// SDK exceptions get code -9005 with the exception's full ToString text, which keeps the
        /// SDK result detail.
        /// </summary>
        private void handleSDKException(SDKException ex)
        {
            m_intLastError = -9005;
            m_strLastError = ex.ToString();
        }

        public int GetLastError()
        {
            return m_intLastError;
        }

        public string GetLastErrorString()
        {
            return m_strLastError;
        }
        #endregion

        #region Constructor
        /*
         * maxusers - maximum number of users who can be enrolled in the system
         * maxFingers - maximum number of fingers that should be enrolled per user (Fingers are 0-9; 0 represents generic)
         * minFingers - minimum number of fingers that must be enrolled per user
         */
        public URUManager(uint maxUsers, int maxFingers, int minFingers)
        {
            // LoadDefaultReader rethrows its exceptions, so a failure to enumerate readers is
            // caught here and only recorded in the last-error fields. The instance is still usable
            // for user operations.
            try
            {
                userInfo = new UserInfo(maxUsers, maxFingers, minFingers);
                // The handler passes false, so raising OnChange never calls userInfo.Update.
                // Passing true would make Update raise OnChange, which would call Update again and
                // recurse without end.
                userInfo.OnChange += () => ExchangeData(false);
                m_objEnroller = null;
                m_objIdentifier = null;
                // Runs last, so userInfo already exists even when reader loading fails.
                LoadDefaultReader();
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }

        }
        #endregion

        #region API Functions

        #region Reader Functions
        /***********************************
        CalibrateReader
         * params: readerID
         * Takes the current reader, if connected, and executes a calibration
         * returns: if the reader was calibrated
         ************************************/
        public bool CalibrateReader(String readerID)
        {
            // Starts true, and every failure branch below sets it false, so the result is true
            // only after a DP_SUCCESS calibration.
            bool blnCal = true;

            try
            {
                // Enumerated on each call, so readers plugged in after construction can be found
                // by serial number.
                ReaderCollection readerColl = ReaderCollection.GetReaders();
                Reader reader = null;
                //Find the reader in the current list
                if (readerID == "")
                    reader = CurrentReader;
                else
                {
                    // Serial numbers are compared with exact, case-sensitive string equality; when
                    // none matches, reader stays null and the "No readers connected" branch
                    // reports it.
                    foreach (Reader cr in readerColl)
                    {
                        if (cr.Description.SerialNumber == readerID)
                        {
                            reader = cr;
                            break;
                        }
                    }
                }
                // A null CurrentReader on the empty-ID path also lands in the else branch.
                if (reader != null)
                {
                    // The reader must be open before Capabilities or Calibrate are used;
                    // cooperative priority lets other applications share the device.
                    reader.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE);

                    // Readers without calibration support fail with -9005 without calling
                    // Calibrate.
                    if (!reader.Capabilities.HasCalibration)
                    {
                        m_strLastError = "Error - Reader cannot be calibrated.";
                        m_intLastError = -9005;
                        blnCal = false;
                    }
                    else
                    {
                        // Each non-success result code is turned into a readable reason, and any
                        // code not listed falls back to "Unexpected failure".
                        Constants.ResultCode rc = reader.Calibrate();
                        if (rc != Constants.ResultCode.DP_SUCCESS)
                        {
                            string msg = string.Empty;
                            if (rc == Constants.ResultCode.DP_DEVICE_FAILURE)
                            {
                                msg = "Failed to calibrate, reader is not functioning properly";
                            }
                            else if (rc == Constants.ResultCode.DP_INVALID_DEVICE)
                            {
                                msg = "Invalid reader device";
                            }
                            else if (rc == Constants.ResultCode.DP_DEVICE_BUSY)
                            {
                                msg = "Another operation is in progress";
                            }
                            else
                            {
                                msg = "Unexpected failure";
                            }
                            m_strLastError = "Error - Reader failed to calibrate: " + msg;
                            m_intLastError = -9005;
                            blnCal = false;
                        }
                        else
                            blnCal = true;
                    }
                    // Disposes whichever reader was chosen, including the CurrentReader object
                    // itself on the empty-ID path.
                    reader.Dispose();
                }
                else
                {
                    m_strLastError = "Error - No readers connected.";
                    m_intLastError = -9005;
                    blnCal = false;
                }

            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
                blnCal = false;
            }
            catch (Exception ex)
            {
                handleException(ex);
                blnCal = false;
            }
            return blnCal;
        }
        /***********************************
        ListReaders
         * params: none
         * DPCtl function. Returns a Stringified collection of the connected readers in the system.
        ************************************/
        public string ListReaders()
        {
            // Stays empty when no readers are connected, which callers can tell apart from the
            // "!!ERROR!!" sentinel.
            String readersFound = "";
            try
            {
                var readers = ReaderCollection.GetReaders();
                foreach (Reader reader in readers)
                {
                    // Each serial number is followed by a newline, so two readers give "A\nB\n"
                    // with a trailing newline.
                    readersFound = readersFound + reader.Description.SerialNumber + "\n";
                }
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
                // On failure, the partial list built so far is replaced by the sentinel.
                readersFound = "!!ERROR!!";
            }
            catch (Exception ex)
            {
                handleException(ex);
                readersFound = "!!ERROR!!";
            }
            return readersFound;
        }
        /***********************************
        SelectReader
         * params: readerID - the serial number of the reader
         * selects the reader by ID. Useful for multiple readers.
        ************************************/
        public bool SelectReader(string readerID)
        {
            bool success = false;
            try
            {
                // The reader is only stored, not opened; later methods open it on demand.
                var readers = ReaderCollection.GetReaders();
                foreach (Reader reader in readers)
                {
                    // The first reader with a matching serial number wins.
                    if (reader.Description.SerialNumber == readerID)
                    {
                        // CurrentReader is replaced without disposing the previous reader object.
                        CurrentReader = reader;
                        success = true;
                        break;
                    }
                }
            }
            catch (SDKException ex)
            {
                success = false;
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                success = false;
                handleException(ex);
            }
            // False with no error code set when no reader matches; error fields change only when
            // an exception is caught.
            return success;
        }

        /***********************************
        GetReaderProperty
         * params: readerID - the serial number of the reader
         * Takes the current reader, if connected, and returns the desired property
        ************************************/
        public string GetReaderProperty(string readerID, string property)
        {
            // Unknown property names leave this empty through the default case, which is not
            // treated as an error.
            string result = "";

            try
            {
                var readers = ReaderCollection.GetReaders();
                Reader reader = null;
                // An empty ID means the current reader; otherwise the ID must match a connected
                // reader's serial number.
                if (readerID == "")
                    reader = CurrentReader;
                else
                {
                    foreach (Reader cr in readers)
                    {
                        if (cr.Description.SerialNumber == readerID)
                        {
                            reader = cr;
                            break;
                        }
                    }
                }

                // Returns before Open, so no reader is opened on this path.
                if (reader == null)
                {
                    m_strLastError = "Could not gather properties. Verify the reader is properly configured.";
                    m_intLastError = -9005;
                    return "!!ERROR!!";
                }

                // Opened before reading properties because the status query and some description
                // fields come from the device.
                reader.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE);

                // Lower-casing makes property names case-insensitive, so "FirmwareVersion" and
                // "firmwareversion" both match.
                switch (property.ToLower())
                {
                    case "id":
                        result = reader.Description.SerialNumber;
                        break;
                    case "name":
                        result = reader.Description.Name;
                        break;
                    // Only swipe and area-scan modalities get names; every other modality value
                    // reports "Unknown".
                    case "modality":
                        Constants.ReaderModality mod = reader.Description.Modality;
                        if (mod == Constants.ReaderModality.DP_MODALITY_MANUAL_SWIPE)
                            result = "Swipe";
                        else if (mod == Constants.ReaderModality.DP_MODALITY_AREA_SCAN)
                            result = "Area";
                        else
                            result = "Unknown";
                        break;
                    case "status":
                        // GetStatus refreshes reader.Status, so Status is read only after a
                        // DP_SUCCESS result; a failed query reports "Unknown" rather than an
                        // error.
                        Constants.ResultCode rc = reader.GetStatus();
                        if (rc == Constants.ResultCode.DP_SUCCESS)
                        {
                            Constants.ReaderStatuses status = reader.Status.Status;
                            if (status == Constants.ReaderStatuses.DP_STATUS_BUSY)
                                result = "Busy";
                            else if (status == Constants.ReaderStatuses.DP_STATUS_FAILURE)
                                result = "Failure";
                            else if (status == Constants.ReaderStatuses.DP_STATUS_NEED_CALIBRATION)
                                result = "Needs Calibration";
                            else if (status == Constants.ReaderStatuses.DP_STATUS_READY)
                                result = "Ready";
                            else
                                result = "Unknown";
                        }
                        else
                            result = "Unknown";
                        break;
                    // The explicit DP_TECHNOLOGY_UNKNOWN branch and the final else both give
                    // "Unknown".
                    case "technology":
                        Constants.ReaderTechnology rtech = reader.Description.Technology;
                        if (rtech == Constants.ReaderTechnology.DP_TECHNOLOGY_CAPACITIVE)
                            result = "Capacitive";
                        else if (rtech == Constants.ReaderTechnology.DP_TECHNOLOGY_OPTICAL)
                            result = "Optical";
                        else if (rtech == Constants.ReaderTechnology.DP_TECHNOLOGY_PRESSURE)
                            result = "Pressure";
                        else if (rtech == Constants.ReaderTechnology.DP_TECHNOLOGY_THERMAL)
                            result = "Thermal";
                        else if (rtech == Constants.ReaderTechnology.DP_TECHNOLOGY_UNKNOWN)
                            result = "Unknown";
                        else
                            result = "Unknown";
                        break;
                    case "firmwareversion":
                        result = reader.Description.Version.FirmwareVersion;
                        break;
                    case "hardwareversion":
                        result = reader.Description.Version.HardwareVersion;
                        break;
                    case "productname":
                        result = reader.Description.Id.ProductName;
                        break;
                    case "vendorname":
                        result = reader.Description.Id.VendorName;
                        break;
                    default:
                        result = "";
                        break;
                }
                // Disposed after each query, including on the CurrentReader path.
                reader.Dispose();
            }

            catch (SDKException ex)
            {
                result = "!!ERROR!!";
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                result = "!!ERROR!!";
                handleException(ex);
            }
            return result;
        }
        /***********************************
        GetReaderCapabilities
         * params: readerID - the serial number of the reader
         * Takes the current reader, if connected, and returns it's capabilities as a string
        ************************************/
        public string GetReaderCapabilities(string readerID)
        {
            String caps = "";
            try
            {
                // Same lookup rule as GetReaderProperty, with the branches in the other order: a
                // non-empty ID searches the connected readers, and an empty ID uses CurrentReader.
                var readers = ReaderCollection.GetReaders();
                Reader.ReaderCapabilities readerCaps = null;
                Reader reader = null;
                if (readerID != "")
                {
                    foreach (Reader cr in readers)
                    {
                        if (cr.Description.SerialNumber == readerID)
                        {
                            reader = cr;
                            break;
                        }
                    }
                }
                else
                    reader = CurrentReader;
                // Returns before Open, so nothing needs disposing here.
                if (reader == null)
                {
                    m_strLastError = "Could not gather capabilities. Verify the reader is properly configured.";
                    m_intLastError = -9005;
                    return "!!ERROR!!";
                }

                reader.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE);
                // Capabilities are read after Open; a null result disposes the reader before
                // returning the sentinel.
                readerCaps = reader.Capabilities;

                if (readerCaps == null)
                {
                    m_strLastError = "Could not gather capabilities. Verify the reader is properly configured.";
                    m_intLastError = -9005;
                    reader.Dispose();
                    return "!!ERROR!!";
                }
                // Each supported flag adds a fixed token and a pipe. For example, CanCapture and
                // HasCalibration give "CAPTURE|CALIBRATE|", which the two steps below turn into
                // "CAPTURE\nCALIBRATE".
                if (readerCaps.CanCapture)
                {
                    caps += "CAPTURE|";
                }
                if (readerCaps.CanIdentify)
                {
                    caps += "IDENTIFY|";
                }
                if (readerCaps.CanMatch)
                {
                    caps += "MATCH|";
                }
                if (readerCaps.CanStream)
                {
                    caps += "STREAM|";
                }
                if (readerCaps.ExtractFeatures)
                {
                    caps += "EXTRACT_FEATURES|";
                }
                if (readerCaps.HasCalibration)
                {
                    caps += "CALIBRATE|";
                }
                if (readerCaps.HasFingerprintStorage)
                {
                    caps += "FINGERPRINT_STORAGE|";
                }
                if (readerCaps.HasPowerManagement)
                {
                    caps += "POWER_MANAGEMENT|";
                }
                if (readerCaps.PIVCompliant)
                {
                    caps += "PIV_COMPLIANT|";
                }

                // Trim trailing pipe
                caps = caps.Substring(0, caps.Length - 1);

                // Replace pipe-delimiter with new-line delimiter
                caps = caps.Replace('|', '\n');

                // Only reached on success; the exception paths below do not dispose the opened
                // reader.
                reader.Dispose();
            }
            catch (SDKException ex)
            {
                caps = "!!ERROR!!";
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                caps = "!!ERROR!!";
                handleException(ex);
            }
            return caps;
        }

        /***********************************
        LoadDefaultReader
         * Loads the first available reader from the reader collection. If not connected, a LastErrorString will
         * be set to reflect this and no exception will be thrown
        ************************************/
        public void LoadDefaultReader()
        {
            try
            {
                // The previous reader object is disposed before a new one is chosen from a fresh
                // enumeration.
                if (CurrentReader != null)
                {
                    currentReader.Dispose();
                }
                ReaderCollection readers = ReaderCollection.GetReaders();
                // The first enumerated reader becomes the default. With none connected,
                // CurrentReader becomes null and only the error fields record it; no exception is
                // raised.
                CurrentReader = readers.Count > 0 ? readers[0] : null;
                if (CurrentReader == null)
                {
                    m_strLastError = "Error - No readers connected.";
                    m_intLastError = -9005;
                }
            }
            catch (SDKException sdkex)
            {
                // Exceptions are rethrown, unlike the other public methods, so callers such as the
                // constructor must catch them.
                throw sdkex;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        #endregion

        #region Data Exchange Functions for Event System
        /***********************************
        ExchangeData
         * params: read (bool)
         * Pre: User data already entered in db
         * Post: Calls OnChange to update global data for users
         * If read is equal to true(1), information will be passed from the DB to our internal UserData List.
        ************************************/
        private void ExchangeData(bool read)
        {
            // Only a true argument reaches Update, which raises OnChange.
            if (read)
            {
                userInfo.Update();
            }
        }
        #endregion


        #region User Functions

        /***************
        FingerPositionsForUser
         * params: userID
         * Pre-conditions: None
         * Post-conditions: None
         * Returns a string and error code if false
         ***************/
        public string FingerPositionsForUser(string userID)
        {
            // Every user method starts by clearing the error pair, so the fields describe only the
            // latest call.
            m_intLastError = 0;
            m_strLastError = "Success";

            try
            {
                StringBuilder sb = new StringBuilder();

                // An unknown user gives "!!ERROR!!" with -9003 and an empty message.
                if (!userInfo.UserExists(userID))
                {
                    m_intLastError = -9003;// -9003: user does not exist -> 9003
                    m_strLastError = "";
                    return "!!ERROR!!";
                }

                User usr = userInfo.GetUserForID(userID);
                // Positions are read by index from the user's FMD dictionary, in the order it
                // enumerates its keys; finger images are not counted.
                int fingerCount = usr.GetCountOfFingers();
                int position;

                for (int counter = 0; counter < fingerCount; counter++)
                {
                    // Stored keys are 0-based, so one is added back. A user with keys 0 and 5
                    // yields "1 6".
                    position = usr.FingerPositionAt(counter) + 1;
                    sb.Append(position.ToString("g", CultureInfo.InvariantCulture));
                    sb.Append(" ");
                }
                // Drops the trailing space; with no fingers the builder is empty and an empty
                // string is returned.
                if (fingerCount > 0)
                {
                    sb.Remove(sb.Length - 1, 1);
                }
                return sb.ToString();
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }

            // Reached only after an exception, because every other path returns inside the try.
            return "!!ERROR!!";
        }
        /***************
        AddUserTemplate
		 * params: strID, ms, position
         * Pre-conditions: None
         * Post-conditions: If the user doesn't exist, a new user is created and added to the loaded users
         * Function - adds a user template from a secondary source (a byte stream or a pregenerated template)
         ***************/
        public int AddUserTemplate(String strID, MemoryStream ms, int position)
        {
            // Null until the lookup below; then either the stored user or a new,
            // not-yet-registered User.
            User usr = null;

            m_intLastError = 0;
            m_strLastError = "Success";
            bool isNew = false;
            try
            {
                //Locate user and specified template. 
                //Check if currently enrolled
                if (userInfo.UserCount == 0)
                {
                    // The zero-users branch and the unknown-ID branch both build a fresh user with
                    // an empty FMD dictionary, and mark it new so it is registered only after
                    // every check passes.
                    usr = new User(strID, new Dictionary<int, Fmd>());
                    isNew = true;
                }
                else if (userInfo.UserExists(strID))
                {
                    usr = userInfo.GetUserForID(strID);

                }
                else
                {
                    usr = new User(strID, new Dictionary<int, Fmd>());
                    isNew = true;
                }
                // The stream's whole backing buffer is parsed as an ANSI FMD and kept in ANSI; an
                // import failure returns -9005 before the user is changed.
                DataResult<Fmd> result = Importer.ImportFmd(ms.GetBuffer(), Constants.Formats.Fmd.ANSI, Constants.Formats.Fmd.ANSI);
                if (result.ResultCode != Constants.ResultCode.DP_SUCCESS)
                {
                    m_intLastError = -9005;
                    m_strLastError = "Importer failed to import data as an FMD.";
                    return m_intLastError;

                }
                
                Fmd fmd = result.Data;
                //Check to make sure this isn't a dupe
                Fmd checkFmd = usr.GetFmdForFinger(position - 1);
                // The existing-position check runs before the cross-user search, so a second
                // template at position 3 returns -9008 even when it is unique.
                if (checkFmd != null)
                {
                    m_intLastError = -9008;
                    m_strLastError = "The user has a fingerprint at that position.";
                    return m_intLastError;
                }
                // Checks the new template against every stored FMD of every user, including this
                // user's other fingers. A DP_SUCCESS result with any index returned is treated as
                // a duplicate.
                if (userInfo.UserCount > 0)
                {
                    //Perform identify with current dataset.
                    IdentifyResult identify = Comparison.Identify(fmd, 0, userInfo.GetListOfFmds(), 21474, 10);
                    if (identify.ResultCode == Constants.ResultCode.DP_SUCCESS)
                    {
                        // When Identify itself does not succeed, the duplicate check is skipped
                        // and the template is still added.
                        if (identify.Indexes.Length > 0)
                        {
                            m_intLastError = -9009;
                            m_strLastError = "This template already exists in the database";
                            return m_intLastError;
                        }
                    }
                }
                //Add new fmd to user
                usr.AddFingerToUser(position - 1, fmd);

                // A new user is appended only now, so rejected imports never leave an empty user
                // in the list.
                if (isNew)
                {
                    //create the user by its ID and add it to the loaded DB
                    userInfo.AddUser(usr);

                }
                else
                {
                    // UpdateUser removes the stored entry and appends this object, which moves the
                    // user to the end of the list and so changes the order of GetListOfFmds and
                    // GetUserMap.
                    userInfo.UpdateUser(usr);
                }
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
            // Zero on success, otherwise the code set by the failing branch or the exception
            // handler.
            return m_intLastError;
        }
        /***************
        AddUserFIDTemplate
    	 * params: strID, ms, position
         * Pre-conditions: None
         * Post-conditions: If the user doesn't exist, a new user is created and added to the loaded users
         * Function - adds a user fingerprint image from a secondary source (a byte stream), replacing any image at that position
         ***************/
        public int AddUserFIDTemplate(String strID, MemoryStream ms, int position)
        {
            User usr = null;

            m_intLastError = 0;
            m_strLastError = "Success";
            bool isNew = false;
            try
            {
                //Locate user and specified template. 
                //Check if currently enrolled
                if (userInfo.UserCount == 0)
                {
                    usr = new User(strID, new Dictionary<int, Fmd>());
                    isNew = true;
                }
                else if (userInfo.UserExists(strID))
                {
                    usr = userInfo.GetUserForID(strID);

                }
                else
                {
                    usr = new User(strID, new Dictionary<int, Fmd>());
                    isNew = true;
                }
                // Images are imported in ANSI FID format, and an import failure returns -9005
                // before the user is touched.
                DataResult<Fid> result = Importer.ImportFid(ms.GetBuffer(), Constants.Formats.Fid.ANSI);
                if (result.ResultCode != Constants.ResultCode.DP_SUCCESS)
                {
                    m_intLastError = -9005;
                    m_strLastError = "Importer failed to import data as an FMD.";
                    return m_intLastError;
                }
                Fid inFid = result.Data;
                // Keys are 0-based, so position 1 is stored under key 0.
                Fid fpFid = usr.GetFidForFinger(position - 1);
                // AddFingerFIDToUser uses Dictionary.Add, which throws on an existing key, so any
                // stored image is removed first to make this a replacement.
                if (fpFid != null)
                    usr.DeleteFingerImage(position - 1);
                //Add new fid to user
                usr.AddFingerFIDToUser(position - 1, inFid);

                // A user created here may hold only an image and no FMD, so UserPrintCount reports
                // 0 for it while UserExists is true.
                if (isNew)
                {
                    //create the user by its ID and add it to the loaded DB
                    userInfo.AddUser(usr);
                }
                else
                {
                    userInfo.UpdateUser(usr);
                }
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
            return m_intLastError;
        }
        /***************
        DeleteUser
         * params: userID
         * Pre-conditions: None
         * Post-conditions: None
         * Returns success or error code
         ***************/
        public int DeleteUser(string userID)
        {

            m_intLastError = 0;
            m_strLastError = "Success";
            try
            {
                // A missing user is reported with -9003 in the error field but a return value of
                // -1, so callers see different codes in the two places.
                if (!userInfo.UserExists(userID))
                {
                    m_intLastError = -9003; // User does not exist -> 9003
                    m_strLastError = "User does not exist in system";
                    return -1;
                }

                // Removes only the first entry with this ID; the result of DeleteUser is not
                // checked.
                userInfo.DeleteUser(userID);
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }

            return m_intLastError;
        }
        /***************
        DeleteAllUsers
         * params: none
         * Pre-conditions: None
         * Post-conditions: None
         * Returns success
         ***************/
        public int DeleteAllUsers()
        {
            m_intLastError = 0;
            m_strLastError = "Success";
            try
            {
                // The guard skips clearing an already empty list; either way the call reports
                // success.
                if (userInfo.UserCount > 0)
                    userInfo.DeleteAllUsers();
            }
            catch (SDKException ex)
            {

                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
            return m_intLastError;
        }
        /***************
        EnrollUser
         * params: userName
         * Pre-conditions: The user must not be enrolled yet.
         * Post-conditions: The Users list is properly updated.
         * A number is returned, but is not used. If m_intLastError != 0, an error was encountered, and 
         * should be handled
         ***************/
        public int Enroll(string userName)
        {
            m_intLastError = 0;
            m_strLastError = "Success";
            try
            {
                // An existing ID returns 1 while the error field holds -9012, and no dialog is
                // shown.
                if (userInfo.UserExists(userName))
                {
                    m_intLastError = -9012; // User alredy enrolled -> 9012
                    m_strLastError = "User already enrolled";
                    return 1;
                }
                // The dialog gets the user name and a reference to this manager, and ShowDialog
                // blocks until it closes.
                m_objEnroller = new EnrollForm();
                m_objEnroller.UserName = userName;
                m_objEnroller._sender = this;
                System.Windows.Forms.DialogResult res = m_objEnroller.ShowDialog();
                // A cancel is detected by comparing the DialogResult's name with "Cancel"; any
                // other result counts as completion unless an error string is present.
                if (res.ToString().Equals("Cancel"))
                {
                    m_intLastError = -9014;// Enrollment cancelled
                    m_strLastError = "User cancelled enrollment process";
                }
                else
                    if ((userInfo.lastErrorString != null) && (!userInfo.lastErrorString.Equals("")))
                    {
                        // A non-empty lastErrorString on userInfo is treated as an enrollment
                        // failure and copied into this manager's error string.
                        m_intLastError = -9006; // failure to enroll user
                        m_strLastError = userInfo.lastErrorString;
                    }
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
            // Zero when the dialog completed with no error string, otherwise the code set above.
            return m_intLastError;
        }
        /***************
        Identify User
         * params: countPrints
		 * Pre-conditions: None
         * countPrints is the number of fingerprints the user must present
         * Post-conditions: None
         * Returns - the identified user ID, or the error string if no user was identified
         ***************/
        public string Identify(int countPrints)
        {
            m_intLastError = 0;
            m_strLastError = "Success";
            try
            {
                // A new dialog is built for each call, with the number of prints required and a
                // reference to this manager.
                m_objIdentifier = new IdentifyForm();
                m_objIdentifier.ReqFingerCount = countPrints;
                m_objIdentifier._sender = this;
                // Blocks until the dialog closes; its IDFound, UserID and LastError properties are
                // read afterwards.
                m_objIdentifier.ShowDialog();
                // On success the user ID is returned and the error fields stay at 0 and "Success",
                // which is how callers tell an ID from error text.
                if (m_objIdentifier.IDFound)
                {
                    return m_objIdentifier.UserID;
                }
                else
                {
                    m_intLastError = -9003; // User not found -> 9003
                    m_strLastError = "Unable to identify the fingerprints.";
                    // A dialog error replaces the plain no-match result, giving -9006 with the
                    // dialog's message instead of -9003.
                    if(m_objIdentifier.LastError != null) 
                    {
                        m_intLastError = -9006;
                        m_strLastError = m_objIdentifier.LastError;
                    }

                }
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
            // The error message is returned in place of an ID, and after an exception it is the
            // handler's report.
            return m_strLastError;
        }
        /***************
        UpdateEventLog
         * Dummy function. Not implemented. 
         * params: data (log information)
        ***************/
        public void UpdateEventLog(string data)
        {
            //Does nothing because there is no log update. This is a throw back a a historic function
            m_intLastError = 0;
            m_strLastError = "Success";
        }
        /***************
        UserPrintCount
         * params: userID
         * Returns the number of templates the user has stored. If the user is not enrolled, this will
         * always return 0.
         ***************/
        public int UserPrintCount(string userID)
        {
            // An unknown user returns 0 with no error; after an exception the negative error code
            // is returned instead of a count.
            m_intLastError = 0;
            m_strLastError = "Success";
            try
            {
                // Only FMD templates are counted, so a user holding only images reports 0.
                if (userInfo.UserExists(userID))
                {
                    User user = userInfo.GetUserForID(userID);
                    return user.GetCountOfFingers();
                }
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }

            // Zero unless an exception set a code.
            return m_intLastError;
        }

        /***************
        SerializeTemplate
         * params: strID, fingerPos
         * Returns the stored print for the user at the finger position as a byte array. If the user is not enrolled, this will
         * always return null.
         ***************/
        public byte[] SerializeTemplate(string strID, int fingerPos)
        {
            m_intLastError = 0;
            m_strLastError = "Success";
            try
            {
                // An unknown ID returns null with the error still 0, unlike the -9003 path just
                // below.
                if (!userInfo.UserExists(strID)) return null;
                User user = userInfo.GetUserForID(strID);
                if (user == null)
                {
                    m_intLastError = -9003;
                    m_strLastError = "User does not exist.";
                    return null;
                }

                // TemplateExists also requires the stored FMD to be in ANSI format, so a template
                // in another format is reported as missing with -9010.
                if (!user.TemplateExists(fingerPos - 1))
                {
                    m_intLastError = -9010;
                    m_strLastError = "Template does not exist.";
                    return null;

                }
                // Keys are 0-based, so fingerPos 2 reads the template stored under key 1.
                Fmd fmd = user.GetFmdForFinger(fingerPos - 1);
                if (fmd == null)
                {
                    m_intLastError = -9010;
                    m_strLastError = "Template does not exist.";
                    return null;
                }
                // Returns the FMD's bytes, which AddUserTemplate can take back in through a
                // MemoryStream.
                return fmd.Bytes;
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
            return null;

        }
        /*
        * Returns the fingerprint image as a bitmap for the user specified
        */
        public unsafe byte[] GetFingerprintImageForUser(string userName, int fingerPos, int* imgHeight, int* imgWidth)
        {
            // Stays null on every failure path, so a null result together with GetLastError
            // explains the cause.
            byte[] bmpOut = null;

            try
            {
                // This method does not reset the error pair on entry, so a success keeps whatever
                // code an earlier call left.
                if (!userInfo.UserExists(userName))
                {
                    m_intLastError = -9000;// Id not registered -> 9000
                    m_strLastError = "User is not registered. Upload the user template to the dll, or enroll the user.";
                    return bmpOut;
                }
                User user = userInfo.GetUserForID(userName);
                // A user with templates but no images fails here with -9000 before any position
                // lookup.
                if (user.GetCountOfFingerImages() == 0)
                {
                    m_intLastError = -9000; // Fingerprint image not captured -> 9000
                    m_strLastError = "User does not have any fingerprint images stored.";
                    return bmpOut;
                }
                // Position is 1-based as elsewhere; a missing image at that position is also
                // reported with -9000.
                Fid usrFid = user.GetFidForFinger(fingerPos - 1);
                if (usrFid != null)
                {
                    MemoryStream ms = new System.IO.MemoryStream();
                    // Only the first view of the FID is rendered, using its raw grayscale bytes
                    // and stated size.
                    Bitmap bm = CreateBitmap(usrFid.Views[0].RawImage, usrFid.Views[0].Width, usrFid.Views[0].Height);
                    bm.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    // The output is a complete BMP file in memory. The height and width pointers
                    // are written only on this path and must point to writable ints.
                    bmpOut = ms.ToArray();
                    *imgHeight = usrFid.Views[0].Height;
                    *imgWidth = usrFid.Views[0].Width;
                }
                else
                {
                    m_intLastError = -9000; // Fingerprint image not captured -> 9000
                    m_strLastError = "Fingerprint image does not exist for that finger position.";
                }
            }
            catch (SDKException ex)
            {
                handleSDKException(ex);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }

            return bmpOut;
        }
        #endregion

        #region Utility Functions

        /// <summary>
        /// True whenever the last call left a nonzero code; ClearError resets the pair without
        /// running any operation.
        /// </summary>
        public bool HasError()
        {
            if (m_intLastError != 0)
                return true;
            return false;
        }

        public void ClearError()
        {
            m_intLastError = 0;
            m_strLastError = "Success";
        }

        /// <summary>
        /// Turns 8-bit grayscale pixels, one byte each, row by row, into a 24-bit bitmap.
        /// </summary>
        public System.Drawing.Bitmap CreateBitmap(byte[] bytes, int width, int height)
        {

            // Each gray value is written three times so the blue, green and red channels are
            // equal. For example, the bytes 10, 200 become 10,10,10,200,200,200.
            byte[] rgbBytes = new byte[bytes.Length * 3];

            for (int i = 0; i <= bytes.Length - 1; i++)
            {
                rgbBytes[(i * 3)] = bytes[i];
                rgbBytes[(i * 3) + 1] = bytes[i];
                rgbBytes[(i * 3) + 2] = bytes[i];
            }
            // The source must hold at least width times height bytes, because the copy below reads
            // that many.
            Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            // Rows are copied one at a time because GDI+ pads each scan line to a multiple of four
            // bytes. A width of 357 gives 1071 data bytes but a stride of 1072.
            for (int i = 0; i <= bmp.Height - 1; i++)
            {
                // The row's start address is taken from Scan0 plus stride times row index, so the
                // padding bytes are skipped.
                IntPtr p = new IntPtr(bmpData.Scan0.ToInt64() + bmpData.Stride * i);
                // Copies width times three bytes from the tightly packed source, starting at row
                // times width times three.
                System.Runtime.InteropServices.Marshal.Copy(rgbBytes, i * bmp.Width * 3, p, bmp.Width * 3);
            }

            // The bits must be unlocked before the bitmap is saved or returned.
            bmp.UnlockBits(bmpData);
            return bmp;
        }

        #endregion
        #endregion
    }
}
