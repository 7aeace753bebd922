/*
 * Shared helpers for the device tests: Next waits for a spectrum and reads it, Take starts one
 * exposure and waits for it, and Peak finds the pixel with the highest value.
 */
using DeviceClasses;
using Xunit;

static class Spectra
{
    /// <summary>Waits until the spectrometer has a spectrum available, then reads it.</summary>
    public static SpectrumData Next(Spectrometer spectrometer)
    {
        DateTime timeout = DateTime.Now.AddSeconds(10);
        int available;
        // The loop polls every 2 ms while nothing is available. A status below zero ends the wait,
        // and GetSpectrumData is called anyway. After 10 s the assert fails the test.
        while (spectrometer.GetStatus(out available) >= 0 && available == 0)
        {
            Assert.True(DateTime.Now < timeout, "No spectrum arrived.");
            Thread.Sleep(2);
        }
        return spectrometer.GetSpectrumData();
    }

    /// <summary>Takes one spectrum.</summary>
    public static SpectrumData Take(Spectrometer spectrometer)
    {
        spectrometer.StartExposure();
        return Next(spectrometer);
    }

    /// <summary>
    /// IndexOf gives the first pixel holding the maximum; Max throws on an empty array.
    /// </summary>
    public static int Peak(SpectrumData spectrum) => Array.IndexOf(spectrum.Values, spectrum.Values.Max());
}
