using System;

namespace DeviceClasses
{
    public enum SpectrIntensityUnits { Counts, CountsPerMs, Transmittance, Reflectance, Absorbance, Calibrated, CalibratedPerMs, CalibratedPerS, Calibrated_Energy_Integration, Calibrated_Quanta_Integration }
    public enum DeviceSettingsType { Parameters = 1, DeviceProperties = 2, MeasuredValues = 3 }
    public enum SettingsDataType { Int32 = 0, UInt32 = 1, Float = 2, Version = 3, String = 4, Boolean = 5, Hex = 6, Date = 7 }
    public enum SpectrStatus { Idle, WaitingForTrigger, TakingSpectrum, WaitingForTemperature, PoweredOff = 8, SleepMode, NotConnected }
    public interface IUsbInterface
    {
        string Product { get; }
        string Manufacturer { get; }
        string SerialNumber { get; }
    }
    public interface ITextInterface
    {
        string LineTerminator { get; set; }
        string ReadLine();
        void WriteLine(string text);
    }
    public interface IPridaZoProtocol
    {
        string ReadString(int commandCode);
        int ReadInt(int commandCode);
        int SendReceiveMessage(byte[] sendMessge, byte[] replyBuffer);
        void Close();
    }
    public interface IThermometer
    {
        float ActualTemperature { get; }
    }
    /// <summary>
    /// Indicates that a spectrometer can be controlled between software (using ExposureTime, Averaging, etc. properties) and
    /// its internal automatic exposure mode.
    /// </summary>
    public interface IAutoExposure
    {
        bool AutoExposure { get; set; }
        float AutoExposureTime { get; set; }
    }
    /// <summary>
    /// Allows measurement of calibration spectra (such as a dark spectrum) and intensity unit settings for devices that have such processing features.
    /// </summary>
    public interface ICalibrationSpectra
    {
        bool SubtractDark { get; set; }
        SpectrIntensityUnits IntensityUnit { get; set; }

        void TakeDarkSpectrum();
        void TakeReferenceSpectrum();
    }
}
