using DeviceClasses;
using Xunit;

public class BasicDeviceTests
{
    [Fact]
    public void ReadsAndWritesThroughUsb()
    {
        string path = WinUsbInterface.FindInterfaces().Single(p => p.Contains("pid_0101"));
        var device = new BasicDevice(path);
        Assert.Equal("PZ Spectrometer (s/n: PZ0101001)", device.ToString());
        device.Open();
        Assert.Equal("PridaZo", device.ReadString(0x2000));
        device.WriteInt(0x1101, 7);
        Assert.Equal(7, device.ReadInt(0x1001));
        device.WriteInt(0x1101, 1);
        Assert.Equal("Error code 256 received.", Assert.Throws<Exception>(() => device.ReadInt(0x7777)).Message);
        device.Close();
        Assert.Equal("Interface is closed.", Assert.Throws<Exception>(() => device.ReadInt(0x1001)).Message);
    }
}
