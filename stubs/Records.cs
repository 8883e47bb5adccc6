/*
 * Stand-in for DigitalPersona's DPUruNet (the U.are.U .NET SDK), which no registry serves.
 * Fingerprint records: ANSI/INCITS 378-2004 minutiae records (Fmd) and ANSI/INCITS 381-2004 image
 * records (Fid). Minutiae are plainly the darkest point of each cell of a coarse grid, and two records
 * are compared by how many of their minutiae have no partner in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DPUruNet
{
    public class Fmd
    {
        public byte[] Bytes;
        public Constants.Formats.Fmd Format;
    }

    public class Fid
    {
        public class View
        {
            public byte[] RawImage;
            public int Width, Height;
        }
        public List<View> Views = new List<View>();
    }

    public class IdentifyResult
    {
        public Constants.ResultCode ResultCode;
        public int[] Indexes;
    }

    public static class Importer
    {
        /***************
         * ImportFmd
         * Reads an ANSI 378 record from the start of bytes, keeping exactly the record's own length.
         ***************/
        public static DataResult<Fmd> ImportFmd(byte[] bytes, Constants.Formats.Fmd from, Constants.Formats.Fmd to)
        {
            DataResult<Fmd> result = new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_FAILURE };
            if (Minutiae(bytes) != null)
            {
                result.ResultCode = Constants.ResultCode.DP_SUCCESS;
                result.Data = new Fmd { Bytes = bytes.Take((int)Number(bytes, 8, 2)).ToArray(), Format = to };
            }
            return result;
        }

        /***************
         * ImportFid
         * Reads an ANSI 381 record (8-bit grey, uncompressed) from the start of bytes, one View a finger view.
         ***************/
        public static DataResult<Fid> ImportFid(byte[] bytes, Constants.Formats.Fid format)
        {
            DataResult<Fid> result = new DataResult<Fid> { ResultCode = Constants.ResultCode.DP_FAILURE };
            if (!Starts(bytes, "FIR\0010\0", 36) || bytes[32] != 8 || bytes[33] != 0)
                return result;
            long length = Number(bytes, 8, 6);
            if (length > bytes.Length)
                return result;
            Fid fid = new Fid();
            int offset = 36;
            for (int view = 0; view < bytes[22]; view++)
            {
                if (offset + 14 > length)
                    return result;
                int width = (int)Number(bytes, offset + 9, 2), height = (int)Number(bytes, offset + 11, 2);
                offset += 14;
                if (width == 0 || height == 0 || offset + width * height > length)
                    return result;
                fid.Views.Add(new Fid.View { Width = width, Height = height, RawImage = bytes.Skip(offset).Take(width * height).ToArray() });
                offset += width * height;
            }
            if (fid.Views.Count > 0)
            {
                result.ResultCode = Constants.ResultCode.DP_SUCCESS;
                result.Data = fid;
            }
            return result;
        }

        /***************
         * Minutiae
         * The (x, y) of each minutia of an ANSI 378 record, or null where the bytes are no such record.
         ***************/
        internal static List<int[]> Minutiae(byte[] bytes)
        {
            if (!Starts(bytes, "FMR\0 20\0", 26))
                return null;
            long length = Number(bytes, 8, 2);
            if (length < 26 || length > bytes.Length)
                return null;
            List<int[]> minutiae = new List<int[]>();
            int offset = 26;
            for (int view = 0; view < bytes[24]; view++)
            {
                if (offset + 4 > length || offset + 6 + 6 * bytes[offset + 3] > length)
                    return null;
                int count = bytes[offset + 3];
                for (offset += 4; count > 0; count--, offset += 6)
                    minutiae.Add(new[] { (int)Number(bytes, offset, 2) & 0x3FFF, (int)Number(bytes, offset + 2, 2) & 0x3FFF });
                offset += 2 + (int)Number(bytes, offset, 2);
            }
            return offset <= length ? minutiae : null;
        }

        // Whether bytes hold at least a header of headerLength that starts with magic
        static bool Starts(byte[] bytes, string magic, int headerLength)
        {
            return bytes != null && bytes.Length >= headerLength && bytes.Take(magic.Length).SequenceEqual(magic.Select(c => (byte)c));
        }

        internal static long Number(byte[] bytes, int offset, int count)
        {
            long number = 0;
            for (int i = 0; i < count; i++)
                number = (number << 8) | bytes[offset + i];
            return number;
        }
    }

    public static class FeatureExtraction
    {
        /***************
         * CreateFmdFromFid
         * An ANSI 378 record of the first view: one minutia at the darkest point of each cell of a grid of at most 15 x 15.
         ***************/
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        {
            Fid.View view = fid.Views[0];
            int cell = Math.Max(16, (Math.Max(view.Width, view.Height) + 14) / 15);
            List<byte> minutiae = new List<byte>();
            for (int top = 0; top < view.Height; top += cell)
                for (int left = 0; left < view.Width; left += cell)
                {
                    int darkest = top * view.Width + left;
                    for (int y = top; y < Math.Min(top + cell, view.Height); y++)
                        for (int x = left; x < Math.Min(left + cell, view.Width); x++)
                            if (view.RawImage[y * view.Width + x] < view.RawImage[darkest])
                                darkest = y * view.Width + x;
                    int dx = darkest % view.Width, dy = darkest / view.Width;
                    minutiae.AddRange(new byte[] { (byte)(0x40 | dx >> 8), (byte)dx, (byte)(dy >> 8), (byte)dy, 0, 60 });
                }
            int length = 26 + 4 + minutiae.Count + 2;
            List<byte> record = new List<byte>("FMR\0 20\0".Select(c => (byte)c));
            record.AddRange(new byte[] { (byte)(length >> 8), (byte)length, 0, 0, 0, 0, 0, 0,
                (byte)(view.Width >> 8), (byte)view.Width, (byte)(view.Height >> 8), (byte)view.Height, 0, 197, 0, 197, 1, 0,
                0, 0, 60, (byte)(minutiae.Count / 6) });
            record.AddRange(minutiae);
            record.AddRange(new byte[] { 0, 0 });
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_SUCCESS, Data = new Fmd { Bytes = record.ToArray(), Format = format } };
        }
    }

    public static class Comparison
    {
        /***************
         * Identify
         * The candidates whose dissimilarity to the probe is at or under the threshold, best first, at most count.
         * Dissimilarity: 0 where all minutiae have a partner within 2 pixels in the other record, int.MaxValue where none has.
         ***************/
        public static IdentifyResult Identify(Fmd probe, int probeView, IEnumerable<Fmd> candidates, int threshold, int count)
        {
            List<int[]> probeMinutiae = Importer.Minutiae(probe.Bytes);
            if (probeMinutiae == null)
                return new IdentifyResult { ResultCode = Constants.ResultCode.DP_FAILURE };
            int[] indexes = candidates.Select((candidate, index) => new { index, score = Dissimilarity(probeMinutiae, Importer.Minutiae(candidate.Bytes)) })
                .Where(c => c.score <= threshold).OrderBy(c => c.score).Take(count).Select(c => c.index).ToArray();
            return new IdentifyResult { ResultCode = Constants.ResultCode.DP_SUCCESS, Indexes = indexes };
        }

        static int Dissimilarity(List<int[]> a, List<int[]> b)
        {
            if (b == null || a.Count + b.Count == 0)
                return int.MaxValue;
            Func<int[], List<int[]>, bool> alone = (m, other) => !other.Any(n => Math.Abs(m[0] - n[0]) <= 2 && Math.Abs(m[1] - n[1]) <= 2);
            long unmatched = a.Count(m => alone(m, b)) + b.Count(n => alone(n, a));
            return (int)(int.MaxValue * unmatched / (a.Count + b.Count));
        }
    }
}
