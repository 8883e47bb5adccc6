/*
 * Stand-in for DigitalPersona's DPUruNet (the U.are.U .NET SDK), which no registry serves.
 * A reader is a folder under the folder named by the environment variable URU_READERS; the folder's
 * name is its serial number, and its files, in name order, are the captures it returns (ANSI/INCITS 381).
 * A capture waits for the folder's next file, as a reader waits for a finger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DPUruNet
{
    public static class Constants
    {
        public enum ResultCode { DP_SUCCESS, DP_FAILURE, DP_DEVICE_FAILURE, DP_INVALID_DEVICE, DP_DEVICE_BUSY }
        public enum CapturePriority { DP_PRIORITY_COOPERATIVE, DP_PRIORITY_EXCLUSIVE }
        public enum ReaderModality { DP_MODALITY_UNKNOWN, DP_MODALITY_MANUAL_SWIPE, DP_MODALITY_AREA_SCAN }
        public enum ReaderStatuses { DP_STATUS_READY, DP_STATUS_BUSY, DP_STATUS_NEED_CALIBRATION, DP_STATUS_FAILURE }
        public enum ReaderTechnology { DP_TECHNOLOGY_UNKNOWN, DP_TECHNOLOGY_OPTICAL, DP_TECHNOLOGY_CAPACITIVE, DP_TECHNOLOGY_THERMAL, DP_TECHNOLOGY_PRESSURE }
        public static class Formats
        {
            public enum Fmd { ANSI }
            public enum Fid { ANSI }
        }
    }

    public class SDKException : Exception
    {
        public SDKException(string message) : base(message) { }
    }

    public class DataResult<T>
    {
        public Constants.ResultCode ResultCode;
        public T Data;
    }

    /*
     * ReaderCollection
     * One Reader for each subfolder of URU_READERS, in name order.
     */
    public class ReaderCollection : IEnumerable<Reader>
    {
        List<Reader> m_lstReaders;

        public static ReaderCollection GetReaders()
        {
            string folder = Environment.GetEnvironmentVariable("URU_READERS");
            ReaderCollection readers = new ReaderCollection();
            readers.m_lstReaders = (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                ? new List<Reader>()
                : Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal).Select(d => new Reader(d)).ToList();
            return readers;
        }

        public int Count { get { return m_lstReaders.Count; } }
        public Reader this[int index] { get { return m_lstReaders[index]; } }

        public IEnumerator<Reader> GetEnumerator() { return m_lstReaders.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /*
     * Reader
     * A working area-scan optical reader that is ready and can calibrate. Open takes it until Dispose, busy
     * meanwhile. Capture returns the next file of its folder; the Reader keeps its place.
     */
    public class Reader : IDisposable
    {
        public class ReaderCapabilities
        {
            public bool CanCapture = true, CanIdentify = false, CanMatch = false, CanStream = true, ExtractFeatures = false,
                HasCalibration = true, HasFingerprintStorage = false, HasPowerManagement = true, PIVCompliant = false;
        }
        public class ReaderVersion { public string FirmwareVersion = "1.0.0", HardwareVersion = "1.0"; }
        public class ReaderId { public string ProductName = "U.are.U stand-in", VendorName = "DraraDor stand-in"; }
        public class ReaderDescription
        {
            public string SerialNumber, Name;
            public Constants.ReaderModality Modality = Constants.ReaderModality.DP_MODALITY_AREA_SCAN;
            public Constants.ReaderTechnology Technology = Constants.ReaderTechnology.DP_TECHNOLOGY_OPTICAL;
            public ReaderVersion Version = new ReaderVersion();
            public ReaderId Id = new ReaderId();
        }
        public class ReaderStatus { public Constants.ReaderStatuses Status = Constants.ReaderStatuses.DP_STATUS_READY; }

        string m_strFolder;
        int m_intNextCapture;
        bool m_blnOpen;
        volatile bool m_blnCancel;
        object m_objCapture = new object(); // held while a capture waits

        public ReaderDescription Description;
        public ReaderCapabilities Capabilities = new ReaderCapabilities();
        public ReaderStatus Status = new ReaderStatus();

        internal Reader(string folder)
        {
            m_strFolder = folder;
            Description = new ReaderDescription { SerialNumber = Path.GetFileName(folder), Name = "Stand-in reader " + Path.GetFileName(folder) };
        }

        /// <summary>
        /// The priority is ignored here, unlike the SDK, where it decides whether the reader may be
        /// shared with other applications.
        /// </summary>
        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            if (m_blnOpen)
                return Constants.ResultCode.DP_DEVICE_BUSY;
            m_blnOpen = true;
            m_blnCancel = false;
            return Constants.ResultCode.DP_SUCCESS;
        }
        /// <summary>
        /// Both always succeed and touch nothing here, so Status stays ready; the SDK's versions
        /// ask the device.
        /// </summary>
        public Constants.ResultCode Calibrate() { return Constants.ResultCode.DP_SUCCESS; }
        public Constants.ResultCode GetStatus() { return Constants.ResultCode.DP_SUCCESS; }
        public void Dispose() { m_blnOpen = false; }

        // Stops a waiting capture, and any later one until the reader is opened again; returns once it has stopped
        public void CancelCapture()
        {
            m_blnCancel = true;
            lock (m_objCapture) { }
        }

        /***************
         * Capture
         * Waits for the next file of the reader's folder and returns it read as an ANSI/INCITS 381 record;
         * a failure when it is no such record or the capture is cancelled.
         ***************/
        public DataResult<Fid> Capture()
        {
            lock (m_objCapture)
            {
                string[] files;
                while ((files = Directory.GetFiles(m_strFolder)).Length <= m_intNextCapture)
                {
                    if (m_blnCancel)
                        return new DataResult<Fid> { ResultCode = Constants.ResultCode.DP_FAILURE };
                    Thread.Sleep(50);
                }
                Array.Sort(files, StringComparer.Ordinal);
                return Importer.ImportFid(File.ReadAllBytes(files[m_intNextCapture++]), Constants.Formats.Fid.ANSI);
            }
        }
    }
}
