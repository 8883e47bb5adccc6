/*
 * Exercises URUManager against readers simulated by folders. Each test makes a fresh temp folder
 * with one subfolder per reader and fills it with capture files. It points URU_READERS at that
 * folder, then checks return values, GetLastError codes and error strings. Enroll and Identify
 * read the captures in file-name order, one file per finger, so the list given to UseReader
 * scripts what is presented. Fir builds the captures, Fmr builds the templates, and
 * PressCancelSoon plays the person pressing Cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DPUruNet;
using DraraDor;
using Xunit;

// The tests point URU_READERS at their own reader folders, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class URUManagerTests
{
    #region Helpers
    // Makes a reader folder holding the captures, in order, and points URU_READERS at its parent
    static string UseReader(string serial, params byte[][] captures)
    {
        // A new GUID-named root on each call keeps each test's files apart. The files 0.fir,
        // 1.fir, ... are read in ordinal order, so with ten or more captures 10.fir would come
        // before 2.fir.
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(root, serial));
        for (int i = 0; i < captures.Length; i++)
            File.WriteAllBytes(Path.Combine(root, serial, i + ".fir"), captures[i]);
        Environment.SetEnvironmentVariable("URU_READERS", root);
        return root;
    }

    // An ANSI 381 image record of 40 x 30 random grey pixels
    static byte[] Fir(int seed)
    {
        byte[] pixels = new byte[40 * 30];
        new Random(seed).NextBytes(pixels);
        byte[] header = new byte[50];
        "FIR\0010\0".Select(c => (byte)c).ToArray().CopyTo(header, 0);
        // The 381 length is six bytes from offset 8, and only the low two are set: 50 + 1200 =
        // 1250 gives 0x04 and 0xE2. Byte 22 is the view count and byte 32 the 8-bit depth; byte 33
        // stays 0, meaning uncompressed.
        header[13] = (byte)(50 + pixels.Length); header[12] = (byte)((50 + pixels.Length) >> 8);
        header[22] = 1; header[32] = 8;
        // These are the low bytes of the width and height fields, at 9 and 11 into the 14-byte
        // view header that starts at 36. A 40 x 30 image gives 16-pixel cells, so 6 minutiae per
        // print. One minutia without a partner scores int.MaxValue / 12, far above the 21474
        // threshold, so only equal seeds match.
        header[36 + 10] = 40; header[36 + 12] = 30;
        return header.Concat(pixels).ToArray();
    }

    // An ANSI 378 minutiae record with one view holding a minutia at each (x, y)
    static MemoryStream Fmr(params int[] xy)
    {
        // Each (x, y) pair is a 6-byte minutia, so each int adds 3 bytes: Fmr(10, 20, 30, 40) is
        // 26 + 4 + 12 + 2 = 44 bytes. Only the low length byte is written, so a record must stay
        // under 256 bytes, and x and y under 256.
        int length = 26 + 4 + 3 * xy.Length + 2;
        MemoryStream ms = new MemoryStream();
        ms.Write("FMR\0 20\0".Select(c => (byte)c).ToArray(), 0, 8);
        ms.Write(new byte[] { 0, (byte)length }, 0, 2);
        ms.Write(new byte[14], 0, 14);
        ms.Write(new byte[] { 1, 0, 0, 0, 60, (byte)(xy.Length / 2) }, 0, 6);
        for (int i = 0; i < xy.Length; i += 2)
            ms.Write(new byte[] { 0x40, (byte)xy[i], 0, (byte)xy[i + 1], 0, 60 }, 0, 6);
        ms.Write(new byte[2], 0, 2);
        return ms;
    }

    // Presses the open dialog's Cancel button once the dialog waits for a finger
    static void PressCancelSoon()
    {
        // A WinForms timer ticks on the UI thread, so it fires inside the modal dialog's message
        // loop once Capture has begun waiting. OpenForms[0] must be the dialog. Clicking its
        // Cancel button closes the form, which cancels the capture.
        Timer timer = new Timer { Interval = 500 };
        timer.Tick += (s, e) => { timer.Stop(); ((Button)Application.OpenForms[0].CancelButton).PerformClick(); };
        timer.Start();
    }

    static MemoryStream Stream(byte[] bytes)
    {
        MemoryStream ms = new MemoryStream();
        ms.Write(bytes, 0, bytes.Length);
        return ms;
    }
    #endregion

    [Fact]
    public void ListsAndSelectsReaders()
    {
        string root = UseReader("B2");
        Directory.CreateDirectory(Path.Combine(root, "A1"));
        URUManager manager = new URUManager(10, 10, 1);
        Assert.Equal("A1\nB2\n", manager.ListReaders());
        // An empty serial means the current reader, which starts as A1, first in ordinal order,
        // although B2 was created first. A failed SelectReader keeps the previous reader.
        Assert.Equal("A1", manager.GetReaderProperty("", "id"));
        Assert.True(manager.SelectReader("B2"));
        Assert.Equal("B2", manager.GetReaderProperty("", "id"));
        Assert.False(manager.SelectReader("C3"));
        Assert.Equal("B2", manager.GetReaderProperty("", "id"));

        Environment.SetEnvironmentVariable("URU_READERS", null);
        URUManager none = new URUManager(10, 10, 1);
        // With no readers, the constructor already records -9005, and Enroll then returns -9006
        // with the same no-reader text.
        Assert.Equal(-9005, none.GetLastError());
        Assert.Equal("Error - No readers connected.", none.GetLastErrorString());
        Assert.Equal("", none.ListReaders());
        Assert.Equal(-9006, none.Enroll("ann"));
        Assert.Equal("Error - No readers connected.", none.GetLastErrorString());
    }

    [Fact]
    public void ReportsReaderInformation()
    {
        UseReader("R1");
        URUManager manager = new URUManager(10, 10, 1);
        Assert.Equal("R1", manager.GetReaderProperty("R1", "ID"));
        Assert.Equal("Area", manager.GetReaderProperty("R1", "modality"));
        Assert.Equal("Ready", manager.GetReaderProperty("", "status"));
        Assert.Equal("Optical", manager.GetReaderProperty("", "technology"));
        Assert.NotEqual("", manager.GetReaderProperty("", "name"));
        Assert.Equal("", manager.GetReaderProperty("", "colour"));
        Assert.Equal("!!ERROR!!", manager.GetReaderProperty("R9", "id"));
        Assert.Equal(-9005, manager.GetLastError());
        Assert.Equal("CAPTURE\nSTREAM\nCALIBRATE\nPOWER_MANAGEMENT", manager.GetReaderCapabilities("R1"));
        Assert.Equal("!!ERROR!!", manager.GetReaderCapabilities("R9"));
    }

    [Fact]
    public void CalibratesTheCurrentReaderOnly()
    {
        UseReader("R1");
        URUManager manager = new URUManager(10, 10, 1);
        Assert.True(manager.CalibrateReader(""));
        Assert.False(manager.CalibrateReader("R9"));
        Assert.Equal(-9005, manager.GetLastError());
    }

    [Fact]
    public void ImportsTemplatesAndRefusesDuplicates()
    {
        UseReader("R1");
        URUManager manager = new URUManager(10, 10, 1);
        MemoryStream record = Fmr(10, 20, 30, 40);
        // A template comes back byte for byte as given. Another template at the same position of
        // the same user gives -9008, the same record under another user gives -9009, and bytes
        // that are not a 378 record give -9005.
        Assert.Equal(0, manager.AddUserTemplate("ann", record, 1));
        Assert.Equal(record.ToArray(), manager.SerializeTemplate("ann", 1));
        Assert.Equal(-9008, manager.AddUserTemplate("ann", Fmr(50, 60), 1));
        Assert.Equal(-9009, manager.AddUserTemplate("bob", record, 1));
        Assert.Equal(-9005, manager.AddUserTemplate("bob", Stream(new byte[] { 1, 2, 3 }), 1));
        Assert.Equal(0, manager.AddUserTemplate("ann", Fmr(50, 60), 3));

        Assert.Equal("1 3", manager.FingerPositionsForUser("ann"));
        Assert.Equal(2, manager.UserPrintCount("ann"));
        Assert.Equal("!!ERROR!!", manager.FingerPositionsForUser("bob"));
        Assert.Equal(-9003, manager.GetLastError());
    }

    [Fact]
    public unsafe void ReturnsImportedImagesAsBitmaps()
    {
        UseReader("R1");
        URUManager manager = new URUManager(10, 10, 1);
        Assert.Equal(0, manager.AddUserFIDTemplate("ann", Stream(Fir(1)), 2));
        int height, width;
        byte[] bmp = manager.GetFingerprintImageForUser("ann", 2, &height, &width);
        Bitmap image = new Bitmap(new MemoryStream(bmp));
        Assert.Equal(new[] { 40, 30, 40, 30 }, new[] { width, height, image.Width, image.Height });

        Assert.Null(manager.GetFingerprintImageForUser("bob", 2, &height, &width));
        Assert.Equal(-9000, manager.GetLastError());
    }

    [Fact]
    public void DeletesUsers()
    {
        UseReader("R1");
        URUManager manager = new URUManager(10, 10, 1);
        manager.AddUserTemplate("ann", Fmr(10, 20), 1);
        manager.AddUserTemplate("bob", Fmr(50, 60), 1);
        // DeleteUser reports failure as -1 and leaves the code in GetLastError.
        Assert.Equal(-1, manager.DeleteUser("carl"));
        Assert.Equal(-9003, manager.GetLastError());
        Assert.Equal(0, manager.DeleteUser("ann"));
        Assert.Equal("!!ERROR!!", manager.FingerPositionsForUser("ann"));
        Assert.Equal(0, manager.DeleteAllUsers());
        Assert.Equal("!!ERROR!!", manager.FingerPositionsForUser("bob"));
    }

    [Fact]
    public void KeepsTheLastErrorUntilCleared()
    {
        UseReader("R1");
        URUManager manager = new URUManager(10, 10, 1);
        manager.DeleteUser("carl");
        Assert.True(manager.HasError());
        Assert.Equal("User does not exist in system", manager.GetLastErrorString());
        manager.ClearError();
        Assert.False(manager.HasError());
        Assert.Equal("Success", manager.GetLastErrorString());
    }

    [Fact]
    public unsafe void EnrollsNewFingersOnly()
    {
        // With two fingers per enrollment, ann reads files 0 and 1 and reports positions 1 2.
        // Enrolling ann again gives -9012 without reading a file, because bob's first capture,
        // file 2, is Fir(1) and is refused as already enrolled. carl reads files 3 and 4, and dave
        // fails on the unreadable file 5.
        string root = UseReader("R1", Fir(1), Fir(2), Fir(1), Fir(3), Fir(4), new byte[] { 1, 2, 3 });
        URUManager manager = new URUManager(10, 10, 2);
        Assert.Equal(0, manager.Enroll("ann"));
        Assert.Equal(2, manager.UserPrintCount("ann"));
        Assert.Equal("1 2", manager.FingerPositionsForUser("ann"));
        int height, width;
        Assert.NotNull(manager.GetFingerprintImageForUser("ann", 2, &height, &width));
        manager.Enroll("ann");
        Assert.Equal(-9012, manager.GetLastError());

        Assert.Equal(-9006, manager.Enroll("bob"));
        Assert.Equal("Error - This fingerprint is already enrolled.", manager.GetLastErrorString());
        Assert.Equal("!!ERROR!!", manager.FingerPositionsForUser("bob"));
        Assert.Equal(0, manager.Enroll("carl"));
        Assert.Equal(-9006, manager.Enroll("dave"));
        Assert.StartsWith("Error - Capture failed", manager.GetLastErrorString());
        Assert.Equal("!!ERROR!!", manager.FingerPositionsForUser("dave"));

        // Cancelled while waiting for a finger: the reader is released for the next enrollment
        PressCancelSoon();
        // No 6.fir exists yet, so the capture waits until Cancel is pressed. The next enrollment
        // reads the files written afterwards, because the reader keeps its place and Open clears
        // the cancel.
        Assert.Equal(-9014, manager.Enroll("erin"));
        File.WriteAllBytes(Path.Combine(root, "R1", "6.fir"), Fir(5));
        File.WriteAllBytes(Path.Combine(root, "R1", "7.fir"), Fir(6));
        Assert.Equal(0, manager.Enroll("erin"));
        Assert.Equal("1 2", manager.FingerPositionsForUser("erin"));
    }

    [Fact]
    public void IdentifiesEnrolledUsers()
    {
        // ann enrolls Fir(1) and bob Fir(2). The first identify reads Fir(2), which is bob. The
        // next reads Fir(3), which matches nobody. Identify(2) reads Fir(1), which is ann, then
        // Fir(2), which is a different user, so it stops. The last reads the unreadable file and
        // returns -9006.
        UseReader("R1", Fir(1), Fir(2), Fir(2), Fir(3), Fir(1), Fir(2), new byte[] { 1, 2, 3 });
        URUManager manager = new URUManager(10, 10, 1);
        manager.Enroll("ann");
        manager.Enroll("bob");
        Assert.Equal("bob", manager.Identify(1));
        Assert.Equal(0, manager.GetLastError());
        manager.Identify(1);
        Assert.Equal(-9003, manager.GetLastError());
        manager.Identify(2);
        Assert.Equal(-9003, manager.GetLastError());
        manager.Identify(1);
        Assert.Equal(-9006, manager.GetLastError());
    }

    [Fact]
    public void UserDataReplacesImagesAndUpdatesWithoutHandlers()
    {
        // A user made with a null dictionary still accepts fingers, and a second image at the same
        // position replaces the first. Update must not throw when nothing is subscribed.
        User user = new User("ann", null);
        Fid second = new Fid();
        user.AddFingerToUser(0, new Fmd(), new Fid());
        user.AddFingerToUser(0, new Fmd(), second);
        Assert.Same(second, user.GetFidForFinger(0));
        new UserInfo(10, 10, 1).Update();
    }
}
