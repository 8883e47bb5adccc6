/*
 * Stand-in for DigitalPersona's DPUruNet (the U.are.U .NET SDK), which no registry serves.
 * A reader is a folder under the folder named by the environment variable URU_READERS; the folder's
 * name is its serial number, and its files, in name order, are the captures it returns (ANSI/INCITS 381).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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
     * One Reader for each subfolder of URU_READERS, in name order. Past its end the indexer gives null.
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

        public Reader this[int index]
        {
            get { return index < m_lstReaders.Count ? m_lstReaders[index] : null; }
        }

        public IEnumerator<Reader> GetEnumerator() { return m_lstReaders.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /*
     * Reader
     * A working area-scan optical reader that is ready and can calibrate. Capture returns the next file
     * of its folder; the Reader keeps its place.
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

        public ReaderDescription Description;
        public ReaderCapabilities Capabilities = new ReaderCapabilities();
        public ReaderStatus Status = new ReaderStatus();

        internal Reader(string folder)
        {
            m_strFolder = folder;
            Description = new ReaderDescription { SerialNumber = Path.GetFileName(folder), Name = "Stand-in reader " + Path.GetFileName(folder) };
        }

        public Constants.ResultCode Open(Constants.CapturePriority priority) { return Constants.ResultCode.DP_SUCCESS; }
        public Constants.ResultCode Calibrate() { return Constants.ResultCode.DP_SUCCESS; }
        public Constants.ResultCode GetStatus() { return Constants.ResultCode.DP_SUCCESS; }
        public void Dispose() { }

        /***************
         * Capture
         * Returns the next file of the reader's folder read as an ANSI/INCITS 381 record; a failure when none is left.
         ***************/
        public DataResult<Fid> Capture()
        {
            string[] files = Directory.GetFiles(m_strFolder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (m_intNextCapture >= files.Length)
                return new DataResult<Fid> { ResultCode = Constants.ResultCode.DP_FAILURE };
            return Importer.ImportFid(File.ReadAllBytes(files[m_intNextCapture++]), Constants.Formats.Fid.ANSI);
        }
    }
}
