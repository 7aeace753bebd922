/*
 * Gathers each class's devices into found through the local list function, then opens the first,
 * exposes it, polls, reads and closes it, and prints the wavelength of the brightest pixel.
 */
using DeviceClasses;

// Lists the spectrometers that each class finds, then takes one spectrum with the first one found.
var found = new List<Spectrometer>();
void list(string className, Spectrometer[] devices)
{
    Console.WriteLine(className + ": " + devices.Length + " found");
    foreach (Spectrometer device in devices)
        Console.WriteLine("  " + device);
    found.AddRange(devices);
}

// The order of these calls decides which class supplies found[0].
list("PridaZoSpectrometer", PridaZoSpectrometer.FindDevices());
list("QseriesSpectrometer", QseriesSpectrometer.FindDevices());
list("OceanUsbSpectrometer", OceanUsbSpectrometer.FindDevices());
list("ShortLinkSpectrometer", ShortLinkSpectrometer.FindDevices());
list("EurecaBoard", EurecaBoard.FindDevices());
list("SimulatedSpectrometer", SimulatedSpectrometer.FindDevices());

// Throws if no class found a device.
Spectrometer spectrometer = found[0];
Console.WriteLine("Opening " + spectrometer);
spectrometer.Open();
spectrometer.ExposureTime = 0.05f;
spectrometer.StartExposure(1);
int available;
do
{
    // Polls every 10 ms until GetStatus reports a nonzero count of available spectra.
    Thread.Sleep(10);
    spectrometer.GetStatus(out available);
} while (available == 0);
SpectrumData spectrum = spectrometer.GetSpectrumData();
spectrometer.Close();

// IndexOf returns the first pixel holding the maximum, so ties go to the lowest index.
int peak = Array.IndexOf(spectrum.Values, spectrum.Values.Max());
Console.WriteLine("Pixels: " + spectrum.PixelCount);
Console.WriteLine("Exposure time: " + spectrum.ExposureTime + " s");
Console.WriteLine("Peak at " + spectrometer.Wavelengths[peak] + " nm");
