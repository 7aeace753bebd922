/*
 * Tests the serial transport, once against an external device process and once against a
 * pseudo-terminal the test drives itself. withUartDevice starts the uart_device program from the
 * test output folder with COM7 as its argument and waits for a file named COM7 to appear in the
 * working directory. It then runs the test and, in every case, kills the process and removes COM7.
 * The second test opens a pseudo-terminal through libc, links its slave path as COM9, and uses the
 * master side to check how SerialPortInterface counts, splits and ends reads.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using DeviceClasses;
using Xunit;

public class UartTests
{
    /// <summary>Starts the UART device stand-in on a pseudo-terminal linked as COM7 and stops it when done.</summary>
    static void withUartDevice(Action test)
    {
        // A leftover COM7 is removed first so the wait below sees only the new one.
        File.Delete("COM7");
        using Process device = Process.Start(Path.Combine(AppContext.BaseDirectory, "uart_device"), "COM7");
        try
        {
            // The wait allows up to 500 tries of 10 ms, about 5 s; the test runs even if COM7
            // never appears.
            for (int i = 0; i < 500 && !File.Exists("COM7"); i++)
                Thread.Sleep(10);
            test();
        }
        finally
        {
            device.Kill();
            device.WaitForExit();
            File.Delete("COM7");
        }
    }

    [Fact]
    public void BasicDeviceAndItsSettingsWorkOverUart() => withUartDevice(() =>
    {
        var device = new BasicDevice("COM7", 115200);
        Assert.Equal("Device on COM7", device.DeviceName);
        device.Open();
        Assert.Equal("PridaZo", device.ReadString(0x2000));
        device.WriteInt(0x1100, 20000);
        // The value written under one command code is expected back under another.
        Assert.Equal(20000, device.ReadInt(0x1000));
        Assert.Equal("Error code 256 received.", Assert.Throws<Exception>(() => device.ReadInt(0x7777)).Message);
        // An empty message yields interface error 0x0002 as CommunicationException, unlike the
        // device error code above, which is a plain Exception.
        Assert.Equal("Interface error code 0x0002 received.", Assert.Throws<CommunicationException>(() => device.SendReceiveMessage(new byte[0], device.replyBuffer)).Message);

        var parameters = new PridaZoDeviceSettings(device, DeviceSettingsType.Parameters);
        parameters.Read();
        Assert.Equal("20000", parameters["ExposureTime"].Value);
        Assert.True(parameters["Averaging"].SetValue("3"));
        // Write returns true and sends the changed Averaging, which is then read back from the
        // device.
        Assert.True(parameters.Write());
        Assert.Equal(3, device.ReadInt(0x1001));
        device.Close();
    });

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern int close(int fd);

    static string readPeer(int peer, int count)
    {
        byte[] buffer = new byte[count];
        // read can return fewer bytes than asked, so the loop runs until count bytes are in; a
        // return of zero or less fails the test.
        for (int n = 0; n < count; )
        {
            byte[] part = new byte[count - n];
            int got = (int)read(peer, part, part.Length);
            Assert.True(got > 0);
            Array.Copy(part, 0, buffer, n, got);
            n += got;
        }
        return Encoding.ASCII.GetString(buffer);
    }

    /// <summary>
    /// The string length is used as the byte count, which matches for ASCII text.
    /// </summary>
    static void writePeer(int peer, string text) => write(peer, Encoding.ASCII.GetBytes(text), text.Length);

    [Fact]
    public void SerialPortReadsWholeCountsAndLines()
    {
        Assert.NotNull(SerialPortInterface.FindInterfaces());
        int peer = posix_openpt(0x102); // O_RDWR | O_NOCTTY
        // grantpt and unlockpt must succeed before the slave side can be opened by its path.
        Assert.True(peer >= 0 && grantpt(peer) == 0 && unlockpt(peer) == 0);
        File.Delete("COM9");
        File.CreateSymbolicLink("COM9", Marshal.PtrToStringAnsi(ptsname(peer)));
        var port = new SerialPortInterface("COM9") { BaudRate = 115200, Timeout = 300 };
        port.Open();
        byte[] buffer = new byte[64];

        port.Write(Encoding.ASCII.GetBytes("binary"), 6);
        Assert.Equal("binary", readPeer(peer, 6));
        writePeer(peer, "0123");
        Thread.Sleep(50);
        writePeer(peer, "456789");
        // The ten bytes arrive in two writes 50 ms apart, and Read still returns all ten.
        Assert.Equal(10, port.Read(buffer, 10));
        Assert.Equal("0123456789", Encoding.ASCII.GetString(buffer, 0, 10));
        writePeer(peer, "abc");
        // Only three of the five requested bytes arrive, so Read throws TimeoutException once the
        // timeout of 300 passes.
        Assert.Throws<TimeoutException>(() => port.Read(buffer, 5));

        port.NewLine = "\n";
        port.Write(Encoding.ASCII.GetBytes("hello"), 5);
        // With NewLine set, Write appends it after the data.
        Assert.Equal("hello\n", readPeer(peer, 6));
        writePeer(peer, "world\n");
        // Read stops at the newline and returns 5 bytes without it, even though 64 were allowed.
        // The three bytes left over from the timed-out read do not appear.
        Assert.Equal(5, port.Read(buffer, buffer.Length));
        Assert.Equal("world", Encoding.ASCII.GetString(buffer, 0, 5));
        port.Close();
        close(peer);
        File.Delete("COM9");
    }
}
