using DeviceClasses;
using Xunit;

public class OceanUsbSpectrometerTests
{
    static OceanUsbSpectrometer open()
    {
        OceanUsbSpectrometer spectrometer = Assert.Single(OceanUsbSpectrometer.FindDevices());
        spectrometer.Open();
        spectrometer.ExposureTime = 0.01f;
        return spectrometer;
    }

    [Fact]
    public void TakesSpectraWithDarkAndReferenceAndLamp()
    {
        OceanUsbSpectrometer spectrometer = open();
        Assert.Equal(("USB4000 (s/n: USB4F00001)", "1.1.2", 3648), (spectrometer.ToString(), spectrometer.SoftwareVersion, spectrometer.PixelCount));
        // Wavelengths[0] is the polynomial evaluated at 21, not at 0: 340 + 4.41 − 0.00441 ≈
        // 344.406.
        Assert.Equal(340f + 0.21f * 21 - 1e-5f * 21 * 21, spectrometer.Wavelengths[0], 0.001f);
        Assert.InRange(spectrometer.ActualTemperature, 24f, 26f);
        spectrometer.Averaging = 2;
        // Each of the two spectra averages 2 exposures. The status is expected to be Idle once
        // both have been read.
        spectrometer.StartExposure(2);
        SpectrumData first = Spectra.Next(spectrometer), second = Spectra.Next(spectrometer);
        Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus());
        Assert.Equal((0.01f, 2, 3648), (second.ExposureTime, second.Averaging, second.PixelCount));
        int peak = Spectra.Peak(first);

        spectrometer.TakeDarkSpectrum();
        SpectrumData dark = Spectra.Next(spectrometer);
        // Dark subtraction is switched on before the reference is taken and stays on for the
        // spectra that follow.
        spectrometer.SubtractDark = true;
        spectrometer.TakeReferenceSpectrum();
        Spectra.Next(spectrometer);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Transmittance;
        SpectrumData transmittance = Spectra.Take(spectrometer);
        spectrometer.IntensityUnit = SpectrIntensityUnits.Absorbance;
        SpectrumData absorbance = Spectra.Take(spectrometer);
        // With the lamp off, only dark signal remains, so transmittance at the peak is expected
        // near 0 % (−2 to 2).
        spectrometer.LampEnable = false;
        spectrometer.IntensityUnit = SpectrIntensityUnits.Transmittance;
        SpectrumData lampOff = Spectra.Take(spectrometer);
        spectrometer.Close();

        Assert.InRange(first.Values[peak], 5500f, 7500f);
        Assert.InRange(dark.Values[peak], 1450f, 1600f);
        Assert.Equal("%", transmittance.IntensityUnit);
        Assert.InRange(transmittance.Values[peak], 98f, 102f);
        // A transmittance of 100 % corresponds to an absorbance of 0.
        Assert.InRange(absorbance.Values[peak], -0.01f, 0.01f);
        Assert.InRange(lampOff.Values[peak], -2f, 2f);
    }

    [Fact]
    public void DarkSpectrumIsScaledToTheExposureTime()
    {
        OceanUsbSpectrometer spectrometer = open();
        spectrometer.TakeDarkSpectrum();
        SpectrumData dark = Spectra.Next(spectrometer);
        spectrometer.ExposureTime = 0.02f;
        SpectrumData raw = Spectra.Take(spectrometer);
        spectrometer.SubtractDark = true;
        SpectrumData subtracted = Spectra.Take(spectrometer);
        spectrometer.Close();

        int peak = Spectra.Peak(raw);
        // The dark was taken at 0.01 s and is applied at 0.02 s, so twice the dark is removed. For
        // example, a dark of 1500 takes 3000 counts off, give or take 20.
        Assert.InRange(subtracted.Values[peak], raw.Values[peak] - 2 * dark.Values[peak] - 20, raw.Values[peak] - 2 * dark.Values[peak] + 20);
    }

    [Fact]
    public void ProcessingNeedsDarkAndReferenceSpectra()
    {
        OceanUsbSpectrometer spectrometer = open();
        spectrometer.SubtractDark = true;
        // Each processing step that needs a stored spectrum throws when that spectrum is missing.
        Assert.Equal("No dark spectrum available.", Assert.Throws<Exception>(() => Spectra.Take(spectrometer)).Message);
        spectrometer.SubtractDark = false;
        spectrometer.IntensityUnit = SpectrIntensityUnits.Transmittance;
        Assert.Equal("No reference spectrum available.", Assert.Throws<Exception>(() => Spectra.Take(spectrometer)).Message);
        spectrometer.Close();
    }

    [Fact]
    public void RestartingAnExposureStopsTheRunningOne()
    {
        OceanUsbSpectrometer spectrometer = open();
        // Repeated 20 times: starting a counted exposure while a continuous one (-1) runs must
        // stop the continuous one and end Idle after one spectrum.
        for (int i = 0; i < 20; i++)
        {
            spectrometer.StartExposure(-1);
            Spectra.Next(spectrometer);
            spectrometer.StartExposure(1);
            Spectra.Next(spectrometer);
            Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus());
        }
        spectrometer.Close();
    }

    [Fact]
    public void LampSwitchesWhileSpectraAreTaken()
    {
        OceanUsbSpectrometer spectrometer = open();
        spectrometer.ExposureTime = spectrometer.MinExposureTime;
        spectrometer.StartExposure(-1);
        // The lamp is toggled as fast as possible for one second during continuous exposure at the
        // minimum time, so lamp writes interleave with spectrum reads.
        for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; )
            spectrometer.LampEnable = !spectrometer.LampEnable;
        spectrometer.LampEnable = true;
        spectrometer.ExposureTime = 0.01f;
        SpectrumData spectrum = Spectra.Take(spectrometer);
        spectrometer.Close();
        // Once the lamp is back on, the peak must be in the same range as in the first test.
        Assert.InRange(spectrum.Values[Spectra.Peak(spectrum)], 5500f, 7500f);
    }

    [Fact]
    public void AutoExposureRecoversFromASaturatedSpectrum()
    {
        OceanUsbSpectrometer spectrometer = open();
        // At 0.3 s the spectrum saturates. Auto exposure must bring the exposure time down to
        // 0.05–0.2 s and the load level to 0.5–0.95.
        spectrometer.ExposureTime = 0.3f;
        spectrometer.AutoExposure = true;
        SpectrumData spectrum = Spectra.Take(spectrometer);
        spectrometer.Close();

        Assert.InRange(spectrum.ExposureTime, 0.05f, 0.2f);
        Assert.InRange(spectrum.LoadLevel, 0.5f, 0.95f);
    }
}
