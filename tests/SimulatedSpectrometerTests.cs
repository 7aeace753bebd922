/*
 * Tests the simulated spectrometer for averaging, scaling with exposure time, range checks,
 * cancelling and auto exposure. takeSpectra starts a run of count exposures and polls GetStatus
 * every 5 ms until Idle. It then checks that exactly count spectra are waiting and reads them in
 * order.
 */
using DeviceClasses;
using Xunit;

public class SimulatedSpectrometerTests
{
    static SpectrumData[] takeSpectra(Spectrometer spectrometer, int count)
    {
        spectrometer.StartExposure(count);
        int available;
        // Unlike Spectra.Next, this wait has no timeout.
        while (spectrometer.GetStatus(out available) != SpectrStatus.Idle)
            Thread.Sleep(5);
        Assert.Equal(count, available);
        // ToArray forces the lazy Select, so all spectra are read before returning.
        return Enumerable.Range(0, count).Select(i => spectrometer.GetSpectrumData()).ToArray();
    }

    [Fact]
    public void TakesAveragedSpectraThatFollowTheExposureTime()
    {
        SimulatedSpectrometer spectrometer = SimulatedSpectrometer.FindDevices()[0];
        spectrometer.Open();
        spectrometer.ExposureTime = 0.05f;
        spectrometer.Averaging = 3;
        SpectrumData[] spectra = takeSpectra(spectrometer, 2);
        spectrometer.ExposureTime = 0.1f;
        SpectrumData longer = takeSpectra(spectrometer, 1)[0];
        spectrometer.Close();

        Assert.All(spectra, s => Assert.Equal(3, s.Averaging));
        Assert.Equal(0.05f, spectra[1].ExposureTime);
        Assert.Equal(2048, spectra[0].PixelCount);
        // The peak wavelength must be within 5 of 550.
        Assert.Equal(550f, spectrometer.Wavelengths[Array.IndexOf(spectra[0].Values, spectra[0].Values.Max())], 5f);
        // Doubling the exposure from 0.05 to 0.1 s should double the summed counts, giving 1.95 to
        // 2.05.
        Assert.InRange(longer.Values.Sum() / spectra[0].Values.Sum(), 1.95f, 2.05f);
        // After Close, with all spectra read, GetSpectrum throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => spectrometer.GetSpectrum());
    }

    [Fact]
    public void RefusesExposureTimeAndAveragingOutOfRange()
    {
        SimulatedSpectrometer spectrometer = new SimulatedSpectrometer();
        spectrometer.Open();
        Assert.Throws<ArgumentOutOfRangeException>(() => spectrometer.ExposureTime = 61);
        Assert.Throws<ArgumentOutOfRangeException>(() => spectrometer.Averaging = 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => spectrometer.Averaging = 65536);
        // The refused values leave the exposure time at 0.1, the value a new instance starts with.
        Assert.Equal(0.1f, spectrometer.ExposureTime);
        spectrometer.Close();
    }

    [Fact]
    public void CancelExposureStopsTakingSpectra()
    {
        SimulatedSpectrometer spectrometer = new SimulatedSpectrometer();
        spectrometer.Open();
        spectrometer.StartExposure(5);
        Assert.Equal(SpectrStatus.TakingSpectrum, spectrometer.GetStatus());
        spectrometer.CancelExposure();
        // After cancelling, the device is Idle with no spectra waiting, and reading one throws.
        Assert.Equal(SpectrStatus.Idle, spectrometer.GetStatus(out int available));
        Assert.Equal(0, available);
        var error = Assert.Throws<InvalidOperationException>(() => spectrometer.GetSpectrumData());
        Assert.Equal("No spectrum available.", error.Message);
    }

    [Fact]
    public void AutoExposureBringsTheLoadLevelNearEightyPercent()
    {
        SimulatedSpectrometer spectrometer = new SimulatedSpectrometer();
        spectrometer.Open();
        spectrometer.ExposureTime = 0.01f;
        spectrometer.AutoExposure = true;
        spectrometer.StartExposure(-1);
        // While the run started with -1 is going, changing the exposure time throws. The run is
        // therefore cancelled before the single exposure below.
        Assert.Throws<InvalidOperationException>(() => spectrometer.ExposureTime = 0.02f);
        spectrometer.CancelExposure();

        SpectrumData spectrum = takeSpectra(spectrometer, 1)[0];
        spectrometer.Close();

        // AutoExposure stays on for this exposure; starting from 0.01 s it should end at 0.1 to
        // 0.2 s, with a load level of 0.6 to 0.95.
        Assert.InRange(spectrum.ExposureTime, 0.1f, 0.2f);
        Assert.InRange(spectrum.LoadLevel, 0.6f, 0.95f);
    }
}
