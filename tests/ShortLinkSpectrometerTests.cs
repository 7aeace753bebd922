/*
 * Tests the ShortLink spectrometer found by FindDevices, which must return exactly one device. The
 * tests check its identity and limits, averaged multi-spectrum exposures, and how counts scale
 * with exposure time. NoisyLineSpectrometer overrides sendReceiveMessage to flip one bit in byte
 * 100 of every "R?" reply, after the base class has filled the buffer. Reading a spectrum must
 * then report a checksum error.
 */
using DeviceClasses;
using Xunit;

public class ShortLinkSpectrometerTests
{
    /// <summary>A spectrometer whose line corrupts one byte of every spectrum.</summary>
    class NoisyLineSpectrometer : ShortLinkSpectrometer
    {
        public NoisyLineSpectrometer(string devicePath) : base(devicePath) { }

        public override int sendReceiveMessage(string cmd, byte[] replyBuffer)
        {
            // The base call fills replyBuffer first; flipping the bit afterwards leaves the
            // returned length unchanged.
            int length = base.sendReceiveMessage(cmd, replyBuffer);
            if (cmd == "R?")
                replyBuffer[100] ^= 0x10;
            return length;
        }
    }

    [Fact]
    public void TakesAveragedSpectraThatFollowTheExposureTime()
    {
        ShortLinkSpectrometer spectrometer = Assert.Single(ShortLinkSpectrometer.FindDevices());
        spectrometer.Open();
        Assert.Equal(("ShortLink Spectrometer (s/n: SL2048001)", "2.3.1", "1.0"), (spectrometer.ToString(), spectrometer.SoftwareVersion, spectrometer.HardwareVersion));
        Assert.Equal((2048, 0.001f, 10f), (spectrometer.PixelCount, spectrometer.MinExposureTime, spectrometer.MaxExposureTime));
        spectrometer.ExposureTime = 0.01f;
        spectrometer.Averaging = 2;
        spectrometer.StartExposure(2);
        SpectrumData first = Spectra.Next(spectrometer), second = Spectra.Next(spectrometer);
        Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus());
        spectrometer.ExposureTime = 0.02f;
        spectrometer.Averaging = 1;
        SpectrumData longer = Spectra.Take(spectrometer);
        spectrometer.Close();

        Assert.Equal((0.01f, 2, 2048), (second.ExposureTime, second.Averaging, second.PixelCount));
        int peak = Spectra.Peak(first);
        Assert.InRange(spectrometer.Wavelengths[peak], 530f, 540f);
        // An offset of 1000 counts is taken off both values before dividing. Doubling the exposure
        // from 0.01 to 0.02 s should then double the signal, giving a ratio of 1.9 to 2.1.
        Assert.InRange((longer.Values[peak] - 1000) / (first.Values[peak] - 1000), 1.9f, 2.1f);
    }

    [Fact]
    public void DeviceErrorsAndBadChecksumsBecomeExceptions()
    {
        // The subclass is built from the found device's path so that its override handles every
        // message.
        var spectrometer = new NoisyLineSpectrometer(ShortLinkSpectrometer.FindDevices()[0].DevicePath);
        spectrometer.Open();
        Assert.Equal("Invalid command.", Assert.Throws<Exception>(() => spectrometer.ReadInt("XY?")).Message);
        // An invalid value comes back as ArgumentException, while an invalid command comes back as
        // plain Exception.
        Assert.Equal("Invalid value.", Assert.Throws<ArgumentException>(() => spectrometer.WriteInt("T=", 500)).Message);
        Assert.Equal("Checksum error in spectrum.", Assert.Throws<CommunicationException>(() => Spectra.Take(spectrometer)).Message);
        spectrometer.Close();
    }
}
