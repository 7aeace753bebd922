using DeviceClasses;
using Xunit;

public class PridaZoSpectrometerTests
{
    static PridaZoSpectrometer open()
    {
        PridaZoSpectrometer spectrometer = Assert.Single(PridaZoSpectrometer.FindDevices());
        spectrometer.Open();
        return spectrometer;
    }

    /// <summary>A device whose supply voltage measures 4.1 V.</summary>
    class LowSupplySpectrometer : PridaZoSpectrometer
    {
        public LowSupplySpectrometer(string devicePath) : base(devicePath) { }

        public override int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer)
        {
            // The real reply is fetched first and then patched.
            int length = base.SendReceiveMessage(sendMessage, replyBuffer);
            // Only the reply to 0x3008 is changed. The float at byte 4 becomes 4.1, which Open
            // reports as the supply voltage.
            if (BitConverter.ToInt32(sendMessage, 0) == 0x3008)
                BitConverter.GetBytes(4.1f).CopyTo(replyBuffer, 4);
            return length;
        }
    }

    [Fact]
    public void FindsOpensAndClosesTheSpectrometer()
    {
        // FindDevices is called twice and the results collapse to one entry, so Device objects for
        // the same device must be equal and hash alike.
        Assert.Single(new HashSet<Device>(PridaZoSpectrometer.FindDevices().Concat(PridaZoSpectrometer.FindDevices())));
        PridaZoSpectrometer spectrometer = open();
        Assert.Equal("PZ Spectrometer (s/n: PZ0101001)", spectrometer.ToString());
        Assert.Equal(new Version(4, 1, 2, 0), spectrometer.SoftwareVersion);
        Assert.Equal(new Version(1, 2, 0, 0), spectrometer.HardwareVersion);
        Assert.Equal(1024, spectrometer.PixelCount);
        Assert.Equal(300f, spectrometer.Wavelengths[0]);
        // The last wavelength is 300 + 511.5 − 20.93 ≈ 790.57. The first one, at pixel 0, is
        // exactly 300.
        Assert.Equal(300f + 0.5f * 1023 - 2e-5f * 1023 * 1023, spectrometer.Wavelengths[1023], 0.01f);
        Assert.Equal(1e-5f, spectrometer.MinExposureTime);
        Assert.Equal(60f, spectrometer.MaxExposureTime);
        Assert.InRange(spectrometer.ActualTemperature, 20f, 30f);
        spectrometer.Close();
        Assert.False(spectrometer.IsOpen);
        // After Close, every command throws "Interface is closed."
        var error = Assert.Throws<Exception>(() => spectrometer.ReadInt(0x3001));
        Assert.Equal("Interface is closed.", error.Message);
    }

    [Fact]
    public void SupplyVoltageOutOfRangeRefusesOpen()
    {
        var spectrometer = new LowSupplySpectrometer(PridaZoSpectrometer.FindDevices()[0].DevicePath);
        var error = Assert.Throws<Exception>(() => spectrometer.Open());
        // The voltage in the message has two decimals.
        Assert.Equal("Supply voltage is too low (4.10 V).", error.Message);
        Assert.False(spectrometer.IsOpen);
    }

    [Fact]
    public void TakesSpectraWithTheExposureSettings()
    {
        PridaZoSpectrometer spectrometer = open();
        spectrometer.ExposureTime = 0.01f;
        spectrometer.Averaging = 2;
        spectrometer.StartExposure(2);
        SpectrumData first = Spectra.Next(spectrometer), second = Spectra.Next(spectrometer);
        Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus());
        spectrometer.ExposureTime = 0.02f;
        SpectrumData longer = Spectra.Take(spectrometer);

        Assert.Equal(0.01f, second.ExposureTime);
        Assert.Equal(2, second.Averaging);
        Assert.Equal(1024, first.PixelCount);
        Assert.Equal("counts", first.IntensityUnit);
        Assert.Equal(DateTime.Now.Date, first.TimeStamp.Date);
        int peak = Spectra.Peak(first);
        Assert.InRange(spectrometer.Wavelengths[peak], 520f, 530f);
        Assert.InRange((longer.Values[peak] - 1000) / (first.Values[peak] - 1000), 1.9f, 2.1f);

        // A count of -1 keeps taking spectra until CancelExposure, which returns the status to
        // Idle.
        spectrometer.StartExposure(-1);
        Assert.Equal(SpectrStatus.TakingSpectrum, spectrometer.GetStatus());
        spectrometer.CancelExposure();
        Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus());
        spectrometer.Close();
    }

    [Fact]
    public void AutoExposureAimsAtEightyPercentLoad()
    {
        PridaZoSpectrometer spectrometer = open();
        spectrometer.ExposureTime = 0.005f;
        spectrometer.Averaging = 1;
        spectrometer.AutoExposureTime = 0.15f;
        spectrometer.AutoExposure = true;
        // Four spectra, starting from 0.005 s, give auto exposure room to step towards 80 % load
        // within the 0.15 s limit.
        spectrometer.StartExposure(4);
        SpectrumData spectrum = null;
        for (int i = 0; i < 4; i++)
            spectrum = Spectra.Next(spectrometer);
        spectrometer.AutoExposure = false;
        spectrometer.Close();

        Assert.InRange(spectrum.ExposureTime, 0.08f, 0.15f);
        Assert.InRange(spectrum.LoadLevel, 0.7f, 0.9f);
        // The adjusted time remains in ExposureTime after auto exposure is switched off and the
        // device is closed.
        Assert.InRange(spectrometer.ExposureTime, 0.08f, 0.15f);
    }

    [Fact]
    public void DeviceErrorCodesBecomeExceptions()
    {
        PridaZoSpectrometer spectrometer = open();
        // Device error codes map to exception types. Invalid parameters become ArgumentException
        // and a disallowed operation becomes InvalidOperationException.
        Assert.StartsWith("Invalid parameter sent to device", Assert.Throws<ArgumentException>(() => spectrometer.ExposureTime = 61).Message);
        Assert.StartsWith("Invalid parameter sent to device", Assert.Throws<ArgumentException>(() => spectrometer.Averaging = 0).Message);
        // An unknown command is reported with the command and the error code as four hex digits,
        // so 0x7777 appears as 7777.
        Assert.Equal("Unknown command code (cmd:7777 err:0100).", Assert.Throws<ArgumentException>(() => spectrometer.ReadInt(0x7777)).Message);
        Assert.StartsWith("This operation is currently not allowed", Assert.Throws<InvalidOperationException>(() => spectrometer.GetSpectrumData()).Message);

        // Writing null to the dark slot clears it, so the dark subtraction below fails with the
        // device's processing error.
        spectrometer.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum, null, 0);
        spectrometer.SubtractDark = true;
        Assert.Equal("Spectrum processing error: Dark spectrum missing", Assert.Throws<Exception>(() => Spectra.Take(spectrometer)).Message);
        spectrometer.SubtractDark = false;
        spectrometer.Close();
    }

    [Fact]
    public void DarkAndReferenceSpectraGiveTransmittanceAndAbsorbance()
    {
        PridaZoSpectrometer spectrometer = open();
        spectrometer.ExposureTime = 0.05f;
        spectrometer.Averaging = 1;
        spectrometer.TakeDarkSpectrum();
        Spectra.Next(spectrometer);
        // The dark is read back from the device. It keeps the 0.05 s exposure time it was taken
        // with.
        SpectrumData dark = spectrometer.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum);
        spectrometer.SubtractDark = true;
        spectrometer.TakeReferenceSpectrum();
        Spectra.Next(spectrometer);

        spectrometer.IntensityUnit = SpectrIntensityUnits.Transmittance;
        SpectrumData transmittance = Spectra.Take(spectrometer);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Absorbance;
        SpectrumData absorbance = Spectra.Take(spectrometer);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Counts;
        spectrometer.SubtractDark = false;
        spectrometer.Close();

        Assert.InRange(dark.Values.Max(), 1000f, 1080f);
        Assert.Equal(0.05f, dark.ExposureTime);
        // AppliedProcessing is a set of flags, here both dark subtraction and transmittance.
        Assert.Equal(SpectrumData.ProcessingValues.DarkSpectrum_Subtracted | SpectrumData.ProcessingValues.IntensityUnit_Transmittance, transmittance.AppliedProcessing);
        Assert.Equal("%", transmittance.IntensityUnit);
        Assert.InRange(transmittance.Values[461], 99f, 101f);
        Assert.InRange(absorbance.Values[461], -0.005f, 0.005f);
    }

    [Fact]
    public void CalibrationSpectraAreWrittenReadAndRestored()
    {
        PridaZoSpectrometer spectrometer = open();
        var spectrum = new SpectrumData
        {
            Values = Enumerable.Range(0, 1024).Select(p => p * 0.5f).ToArray(),
            ExposureTime = 0.02f,
            Averaging = 3,
            LoadLevel = 0.5f,
            SensorTemperature = 21.5f,
            ExposureSettings = SpectrumData.ExposureSettingsValues.Saturated,
            AppliedProcessing = SpectrumData.ProcessingValues.IntensityUnit_CountsPerMs,
            DarkAvg = 12f,
            ReadoutNoise = 2.5f,
            Name = "lamp",
            IntensityUnit = "counts/ms",
            Sample = "white",
            TimeStamp = new DateTime(2026, 12, 10, 8, 30, 15, 250),
        };
        // A passcode of 0 is enough to write this slot. Every field, including the timestamp to
        // the millisecond, must read back unchanged.
        spectrometer.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.SensitivityCal, spectrum, 0);
        SpectrumData back = spectrometer.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.SensitivityCal);
        Assert.Equal(spectrum.Values, back.Values);
        Assert.Equal((spectrum.ExposureTime, spectrum.Averaging, spectrum.LoadLevel, spectrum.SensorTemperature, spectrum.ExposureSettings, spectrum.AppliedProcessing),
            (back.ExposureTime, back.Averaging, back.LoadLevel, back.SensorTemperature, back.ExposureSettings, back.AppliedProcessing));
        Assert.Equal((12f, 2.5f, "lamp", "counts/ms", "white", spectrum.TimeStamp), (back.DarkAvg, back.ReadoutNoise, back.Name, back.IntensityUnit, back.Sample, back.TimeStamp));

        spectrometer.RestoreFactoryCalibration(PridaZoSpectrometer.CalibrSpectra.SensitivityCal);
        // After the restore, the sensitivity calibration peaks at 1 again.
        Assert.Equal(1f, spectrometer.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.SensitivityCal).Values.Max(), 0.01f);
        // A slot with nothing stored reads as null rather than throwing.
        Assert.Null(spectrometer.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.ReflectionStandard));
        // The factory dark slot refuses passcode 1234.
        Assert.StartsWith("Invalid passcode", Assert.Throws<ArgumentException>(() => spectrometer.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.FactoryDark, spectrum, 1234)).Message);
        spectrum.Values = new float[10];
        // A 10-value spectrum is rejected because the device has 1024 pixels.
        Assert.Equal("Spectrum processing error: Pixel count mismatch", Assert.Throws<Exception>(() => spectrometer.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.RefSpectrum, spectrum, 0)).Message);
        // Restoring is refused for the reference spectrum slot.
        Assert.Throws<ArgumentException>(() => spectrometer.RestoreFactoryCalibration(PridaZoSpectrometer.CalibrSpectra.RefSpectrum));
        spectrometer.Close();
    }

    [Fact]
    public void UserDataIsStoredAndTheInterfaceTestPasses()
    {
        PridaZoSpectrometer spectrometer = open();
        // The bytes i * 7 wrap past 255, for example i = 37 gives 259, stored as 3.
        byte[] data = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();
        spectrometer.WriteUserData(data);
        Assert.Equal(data, spectrometer.ReadUserData());
        // 257 bytes is one byte over the 256-byte limit.
        Assert.Equal("User data exceeds the maximum size of 256 bytes.", Assert.Throws<ArgumentException>(() => spectrometer.WriteUserData(new byte[257])).Message);
        // Writing an empty array leaves no user data, so the read that follows throws.
        spectrometer.WriteUserData(new byte[0]);
        Assert.Equal("No user data stored in device.", Assert.Throws<InvalidOperationException>(() => spectrometer.ReadUserData()).Message);
        spectrometer.TestCommunication();
        spectrometer.Close();
    }
}
