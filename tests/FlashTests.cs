/*
 * Runs a full firmware update through the OEM functions and then through the ODM_Q functions. Each
 * run reads the starting version, checks readiness, starts the task, polls until progress reaches
 * 100, resets, and reads the version the image carried. Each test ends with a failing update on a
 * missing file followed by a reset.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using GalviTec;
using Xunit;

/// <summary>
/// A firmware update through each vendor library's stand-in.
/// </summary>
public class FlashTests
{
    private const int Ready = 1;
    private const int Failed = 3;

    private static string Image()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "firmware.bin");
        // The first line matches the 2.05 version asserted after flashing, and the 10000 filler
        // bytes give the flash something to progress through.
        File.WriteAllText(path, "2.05\r\n" + new string('x', 10000));
        return path;
    }

    [Fact]
    public void OemUpdate()
    {
        var version = new byte[256];
        Flash.OEM_GetFWVersion(version);
        Assert.Equal("1.00", Encoding.ASCII.GetString(version).TrimEnd('\0'));

        var ready = new byte[1];
        Flash.OEM_PreupdateStatus(ready);
        Assert.Equal(Ready, ready[0]);
        Assert.Equal(0, Flash.OEM_MainUpdateTask(Image()));
        int percent = 0;
        // Polling stops at 100 or after ten calls, so a stalled flash fails the assert instead of
        // looping forever.
        for (int call = 0; call < 10 && percent < 100; call++)
        {
            percent = Flash.OEM_FlashProgress(Flash.OEM_FlashStatus());
        }
        Assert.Equal(100, percent);
        Flash.OEM_FlashReset();

        Array.Clear(version);
        Flash.OEM_GetFWVersion(version);
        Assert.Equal("2.05", Encoding.ASCII.GetString(version).TrimEnd('\0'));
        // The OEM task reports a missing image through a nonzero return.
        Assert.NotEqual(0, Flash.OEM_MainUpdateTask("missing.bin"));
        Flash.OEM_FlashReset();
    }

    [Fact]
    public void OdmQUpdate()
    {
        Assert.Equal("1.00", Marshal.PtrToStringAnsi(Flash.ODM_Q_GetFWVersion()));

        Assert.Equal(Ready, Flash.ODM_Q_PreupdateStatus());
        Flash.ODM_Q_MainUpdateTask(Image());
        int percent = 0;
        for (int call = 0; call < 10 && percent < 100; call++)
        {
            percent = Flash.ODM_Q_FlashProgress(Flash.ODM_Q_FlashStatus());
        }
        Assert.Equal(100, percent);
        Flash.ODM_Q_FlashReset();

        Assert.Equal("2.05", Marshal.PtrToStringAnsi(Flash.ODM_Q_GetFWVersion()));
        Flash.ODM_Q_MainUpdateTask("missing.bin");
        // The ODM_Q task returns nothing, so a missing image shows only as FlashFailed from the
        // next status poll.
        Assert.Equal(Failed, Flash.ODM_Q_FlashStatus());
        Flash.ODM_Q_FlashReset();
    }
}
