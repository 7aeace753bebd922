using DeviceClasses;
using Xunit;

public class FirmwareUpdateTests
{
    const uint flashStart = 0x08000000;

    [Fact]
    public void ErasesWritesAndReadsBackTheFirmware()
    {
        PridaZoFirmwareUpdate updater = Assert.Single(PridaZoFirmwareUpdate.FindDevices());
        updater.Open();
        Assert.Equal(("0412", "PridaZo DFU (s/n: DFU0001)"), (updater.SoftwareVersion, updater.ToString()));
        // The flash is expected to hold data at first, so the erase below has something to clear.
        Assert.Contains(updater.ReadFirmware(flashStart, 1024), b => b != 0xFF);
        updater.MassErase();
        // After a mass erase, every byte reads back as 0xFF.
        Assert.All(updater.ReadFirmware(flashStart, 2048), b => Assert.Equal(0xFF, b));

        byte[] image = Enumerable.Range(0, 2500).Select(i => (byte)(i * 13 + 5)).ToArray();
        updater.WriteFirmware(flashStart, image);
        byte[] back = updater.ReadFirmware(flashStart, image.Length);
        // Reads come back rounded up to whole blocks, so 2500 requested bytes return 3072.
        Assert.Equal(3072, back.Length);
        Assert.Equal(image, back.Take(image.Length));
        // A prefix of 4096 − 2500 = 1596 bytes makes the image exactly 4096 bytes, a whole number
        // of blocks.
        byte[] wholeBlocks = image.Take(4096 - 2500).Concat(image).ToArray();
        // 0x8000 is past the 3072 bytes written at flashStart, so the two images cannot overlap.
        updater.WriteFirmware(flashStart + 0x8000, wholeBlocks);
        back = updater.ReadFirmware(flashStart + 0x8000, 5120);
        Assert.Equal(wholeBlocks, back.Take(4096));
        // Reading 5120 bytes past a 4096-byte write shows that the bytes after it stay erased.
        Assert.All(back.Skip(4096), b => Assert.Equal(0xFF, b));
        Assert.Equal(9, updater.CheckState()); // dfuUPLOAD_IDLE
        // Jumping to the application closes the interface.
        updater.JumpToApplication();
        Assert.False(updater.IsOpen);
    }

    [Fact]
    public void DeviceErrorsBecomeExceptions()
    {
        PridaZoFirmwareUpdate updater = Assert.Single(PridaZoFirmwareUpdate.FindDevices());
        updater.Open();
        Assert.Equal("Error errADDRESS reported from device.", Assert.Throws<Exception>(() => updater.WriteFirmware(0x20000000, new byte[10])).Message);
        Assert.Equal(2, updater.CheckState()); // the error was cleared: dfuIDLE
        updater.Close();

        // This opens the spectrometer's own device path as a firmware updater, so the USB class
        // check fails.
        var notDfu = new PridaZoFirmwareUpdate(PridaZoSpectrometer.FindDevices()[0].DevicePath);
        Assert.Equal("USB device class is not DFU.", Assert.Throws<Exception>(() => notDfu.Open()).Message);
        notDfu.Close();
    }
}
