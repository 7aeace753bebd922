/*
 * Opens the spectrometers by name, runs exposures through the shared Spectra helpers and checks
 * the returned SpectrumData. The tests cover stored dark and reference spectra, intensity units,
 * device error messages and auto exposure. Every test gets its device from open() and calls Close
 * itself. Settings changed for one step, such as SubtractDark, IntensityUnit, Averaging or
 * AutoExposure, are set back before the next step or before Close. The spectra are plain data
 * objects, so several tests check them only after the device is closed.
 */
using DeviceClasses;
using Xunit;

public class QseriesSpectrometerTests
{
    static QseriesSpectrometer open(string name)
    {
        // Single throws when no device or more than one device has this name, so a missing or
        // duplicated device fails the test here rather than later.
        QseriesSpectrometer spectrometer = QseriesSpectrometer.FindDevices().Single(q => q.DeviceName == name);
        spectrometer.Open();
        return spectrometer;
    }

    /// <summary>Takes spectra with auto exposure on and returns the last one.</summary>
    static SpectrumData autoExposed(QseriesSpectrometer spectrometer, float autoExposureTime)
    {
        // The time is set before auto exposure is switched on. Only the last of the four spectra
        // taken in the loop is returned, so the tests' checks on exposure time and load level
        // apply to that one.
        spectrometer.AutoExposureTime = autoExposureTime;
        spectrometer.AutoExposure = true;
        SpectrumData spectrum = null;
        for (int i = 0; i < 4; i++)
            spectrum = Spectra.Take(spectrometer);
        // Auto exposure is switched off again so the steps that follow in a test run with fixed
        // settings.
        spectrometer.AutoExposure = false;
        return spectrum;
    }

    [Fact]
    public void OlderDeviceTakesSpectraWithHostSideDarkAndReference()
    {
        QseriesSpectrometer spectrometer = open("Qmini");
        Assert.Equal(new Version(3, 2, 1, 0), spectrometer.SoftwareVersion);
        Assert.Equal(300f, spectrometer.Wavelengths[0]);
        spectrometer.ExposureTime = 0.01f;
        spectrometer.StartExposure(2);
        // Right after StartExposure(2) the device reports TakingSpectrum; once both spectra have
        // been read with Next it is expected to be Idle.
        Assert.Equal(SpectrStatus.TakingSpectrum, spectrometer.GetStatus());
        SpectrumData first = Spectra.Next(spectrometer), second = Spectra.Next(spectrometer);
        Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus());
        // One tuple compare checks three values: the exposure time and pixel count of the second
        // spectrum, and the processing flag of the first. That flag must already report dark
        // subtraction although SubtractDark is not set in this test.
        Assert.Equal((0.01f, 1024, SpectrumData.ProcessingValues.DarkSpectrum_Subtracted), (second.ExposureTime, second.PixelCount, first.AppliedProcessing));

        spectrometer.TakeReferenceSpectrum();
        // The spectrum produced by TakeReferenceSpectrum is read and dropped before the unit
        // changes; the next test shows that Transmittance without a reference throws.
        Spectra.Next(spectrometer);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Transmittance;
        SpectrumData transmittance = Spectra.Take(spectrometer);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Absorbance;
        SpectrumData absorbance = Spectra.Take(spectrometer);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Counts;

        spectrometer.TakeDarkSpectrum();
        Spectra.Next(spectrometer);
        spectrometer.SubtractDark = true;
        // The dark spectrum was taken at 0.01 s, and the subtracted spectrum is taken at 0.02 s.
        spectrometer.ExposureTime = 0.02f;
        SpectrumData subtracted = Spectra.Take(spectrometer);
        spectrometer.SubtractDark = false;
        spectrometer.Close();

        // Every value check uses the pixel where the first spectrum peaks. At that pixel the first
        // spectrum must hold 4000 to 6000 counts, transmittance about 100 %, absorbance about 0,
        // and the dark-subtracted spectrum within 50 counts of zero.
        int peak = Spectra.Peak(first);
        Assert.InRange(first.Values[peak], 4000f, 6000f);
        Assert.Equal("%", transmittance.IntensityUnit);
        Assert.InRange(transmittance.Values[peak], 98f, 102f);
        Assert.InRange(absorbance.Values[peak], -0.01f, 0.01f);
        Assert.InRange(subtracted.Values[peak], -50f, 50f);
    }

    [Fact]
    public void OlderDeviceNeedsDarkAndReferenceSpectra()
    {
        QseriesSpectrometer spectrometer = open("Qmini");
        spectrometer.ExposureTime = 0.005f;
        spectrometer.SubtractDark = true;
        // Assert.Throws requires the exact type, so these errors must be plain Exception and not a
        // subclass.
        Assert.Equal("No dark spectrum available.", Assert.Throws<Exception>(() => Spectra.Take(spectrometer)).Message);
        spectrometer.SubtractDark = false;
        spectrometer.IntensityUnit = SpectrIntensityUnits.Transmittance;
        Assert.Equal("No reference spectrum available.", Assert.Throws<Exception>(() => Spectra.Take(spectrometer)).Message);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Counts;
        // The device itself rejects this command code, with this message.
        Assert.Equal("Unknown command code.", Assert.Throws<Exception>(() => spectrometer.ReadInt(0x4006)).Message);
        // Reading user data is not supported on this device and throws NotImplementedException.
        Assert.Throws<NotImplementedException>(() => spectrometer.ReadUserData());
        spectrometer.Close();
    }

    [Fact]
    public void OlderDeviceAutoExposureSetsExposureTimeAndAveraging()
    {
        QseriesSpectrometer spectrometer = open("Qmini");
        spectrometer.ExposureTime = 0.3f;
        // At 0.3 s the spectrum is expected to be flagged Saturated in ExposureSettings.
        SpectrumData saturated = Spectra.Take(spectrometer);
        spectrometer.ExposureTime = 0.005f;
        spectrometer.Averaging = 1;
        SpectrumData spectrum = autoExposed(spectrometer, 0.2f);
        // Auto exposure is expected to have raised Averaging to 2, so Averaging is set back to 1
        // before closing.
        spectrometer.Averaging = 1;
        spectrometer.Close();

        Assert.InRange(spectrum.ExposureTime, 0.08f, 0.15f);
        Assert.InRange(spectrum.LoadLevel, 0.7f, 0.9f);
        Assert.Equal(2, spectrum.Averaging);
        Assert.Equal(SpectrumData.ExposureSettingsValues.Saturated, saturated.ExposureSettings);
    }

    [Fact]
    public void DeviceInPridaZoModeProcessesOnTheDevice()
    {
        QseriesSpectrometer spectrometer = open("Qwave");
        spectrometer.ExposureTime = 0.02f;
        spectrometer.StartExposure(2);
        Spectra.Next(spectrometer);
        SpectrumData spectrum = Spectra.Next(spectrometer);
        Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus());
        spectrometer.TakeDarkSpectrum();
        Spectra.Next(spectrometer);
        spectrometer.SubtractDark = true;
        SpectrumData subtracted = Spectra.Take(spectrometer);
        spectrometer.SubtractDark = false;
        spectrometer.ExposureTime = 0.01f;
        SpectrumData adjusted = autoExposed(spectrometer, 0.15f);
        // An exposure time of 75 is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => spectrometer.ExposureTime = 75f);
        spectrometer.WriteUserData(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, spectrometer.ReadUserData());
        // Reading the offset calibration spectrum is expected to fail with
        // InvalidOperationException on this device.
        Assert.Throws<InvalidOperationException>(() => spectrometer.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.OffsetSpectrum));
        spectrometer.Close();

        Assert.Equal((0.02f, 1024), (spectrum.ExposureTime, spectrum.PixelCount));
        int peak = Spectra.Peak(spectrum);
        // Dark subtraction at 0.02 s is expected to remove 990 to 1060 counts at the peak pixel.
        Assert.InRange(spectrum.Values[peak] - subtracted.Values[peak], 990f, 1060f);
        Assert.Equal(SpectrumData.ProcessingValues.DarkSpectrum_Subtracted, subtracted.AppliedProcessing);
        Assert.InRange(adjusted.ExposureTime, 0.08f, 0.13f);
        Assert.InRange(adjusted.LoadLevel, 0.7f, 0.9f);
    }
}
