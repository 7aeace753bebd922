/*
 * Drives a USB spectrometer through a command and reply protocol. Each request starts with a
 * 4-byte little-endian command code, optionally followed by parameters or data. Each reply starts
 * with a 4-byte status word whose upper bits signal an error. Open must run before anything else
 * talks to the device, because it reads the firmware version, pixel count, wavelength polynomial
 * and settings into fields that the properties then return from cache. All traffic passes through
 * SendReceiveMessage and the shared replyBuffer. Spectra are packed into or unpacked from a
 * 64-byte header followed by float pixel values.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceClasses
{
    /// <summary>
    /// Provides methods for controlling and reading data from certain <see cref="Spectrometer">Spectrometer</see> devices.
    /// These devices use the PridaZo protocol over USB.
    /// </summary>
    public partial class PridaZoSpectrometer : Spectrometer, IPridaZoProtocol, IAutoExposure, ICalibrationSpectra
    {
        /// <summary>
        /// Cached device state, filled by Open and kept in step by the setters; all time values
        /// here are in seconds, while the device works in microseconds.
        /// </summary>
        protected WinUsbInterface usb;
        protected int pixelCount;
        protected float[] wavelengths;
        protected Version softwareVersion;
        protected bool autoExposure;
        protected float exposureTime;
        protected float minExposureTime;
        protected float maxExposureTime;
        protected bool subtractDark;
        protected SpectrIntensityUnits intensityUnit;

        private static Guid DeviceInterfaceGuid = new Guid("{34EC51E0-5052-462B-A5A7-5DC0AF784A71}");
        /// <summary>
        /// Epoch for device dates: dates travel as whole days since this value, and times of day in
        /// 0.1 ms steps.
        /// </summary>
        private DateTime date0 = new DateTime(1970, 1, 1);
        /// <summary>
        /// From this firmware version on, UpdateTimeInDevice sends the host clock; older firmware
        /// gets no clock writes.
        /// </summary>
        private Version minFirmwareDateTime = new Version(4, 0, 7, 1); // inclusive
        /// <summary>
        /// ReadCalibrSpectrum and WriteCalibrSpectrum throw for firmware below this version.
        /// </summary>
        private Version minFirmwareCalibrSpectra = new Version(4, 0, 8, 2); // inclusive
        private int[] devPID = new int[] { 0x0200 };
        private enum DeviceType
        {
            Unknown = -1,
            Default = 0x00
        }

        /// <summary>Enumeration of calibration spectra types that can be written to the device.</summary>
        public enum CalibrSpectra
        {
            /// <summary>
            /// Spectrum of dark signal offset exhibited by certain pixels which is not exactly equal to zero.
            /// </summary>
            OffsetSpectrum = 0,

            /// <summary>Factory default dark spectrum.</summary>
            FactoryDark = 0x01,

            /// <summary>Factory default sensitivity calibration spectrum.</summary>
            FactorySensCal = 0x02,

            /// <summary>Estimate of the dark signal.</summary>
            DarkSpectrum = 0x03,

            /// <summary>Normalized lamp spectrum divided by the wavelength profile of the sensitivity.</summary>
            SensitivityCal = 0x04,

            /// <summary>Reference (white) spectrum minus the dark spectrum.</summary>
            RefSpectrum = 0x05,

            /// <summary>Normalized spectrum of the reflection standard - usually 100% white diffuser.</summary>
            ReflectionStandard = 0x06,
        }
        /// <summary>
        /// Default until Open reads the device value; 0.2 s is 200000 µs on the wire.
        /// </summary>
        protected float autoExposureTime = 0.2f;
        protected int averaging = 1;
        protected int maxAveraging = 1;
        /// <summary>
        /// MinValue makes the first UpdateTimeInDevice call send the clock; after each send it
        /// moves one minute ahead.
        /// </summary>
        private DateTime nextTimeUpdate = DateTime.MinValue;

        /// <summary>
        /// Matches the device header byte for byte: with Pack = 1 the fields add up to 64 bytes and
        /// Name starts at offset 32, which ConvertSpectrumFromDevice relies on when it decodes text
        /// at reply offset 4 + 32, so field order and sizes must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SpectrumHeader
        {
            public uint ExposureTime;
            public uint Averaging;
            public uint Time;
            public uint Date;
            public float LoadLevel;
            public float SensorTemperature;
            public ushort PixelCount;
            public byte PixelFormat;
            public byte VersionNumber;
            public ushort ExposureSettings;
            public ushort AppliedProcessing;
            /// <summary>
            /// Marshalling keeps at most 23 characters plus a terminating zero in this 24-byte
            /// field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
            public string Name;
            public float DarkAvg;
            public float ReadoutNoise;
        }
        /// <summary>
        /// A setter's code is its getter's plus 0x100, e.g. GetExposureTime 0x1000 and
        /// SetExposureTime 0x1100; only the low 16 bits matter for the four-byte commands.
        /// </summary>
        protected enum Cmd
        {
            Reset = 0x00,
            StandBy = 0x01,
            StartExposure = 0x04,
            CancelExposure = 0x05,
            GetExposureTime = 0x1000,
            SetExposureTime = 0x1100,
            GetMinExposureTime = 0x1200,
            GetMaxExposureTime = 0x1300,
            GetAveraging = 0x1001,
            SetAveraging = 0x1101,
            GetMaxAveraging = 0x1301,
            GetHardwareVersion = 0x2004,
            GetSoftwareVersion = 0x2005,
            GetPixelCount = 0x2007,
            GetStatus = 0x3000,
            GetTemperature = 0x3001,
            GetSysTick = 0x3003,
            GetSpectrum = 0x4000,
            GetWavelengths = 0x4001,
            GetWavelengthCoefficients = 0x4005,
            GetUserData = 0x4003,
            SetUserData = 0x4103,
        }

        /// <summary>
        /// Same get/set offset as Cmd; GetWavelengthCoeff0 is the first of four consecutive codes
        /// Open reads, and the calibration-spectrum and test codes get a value added to them.
        /// </summary>
        protected enum Cmd2
        {
            TakeDarkSpectrum = 0x06,
            TakeReferenceSpectrum = 0x07,
            RestoreFactoryDarkSpectrum = 0x08,
            RestoreFactorySensitivityCal = 0x09,
            GetAutoExposureTime = 0x100A,
            SetAutoExposureTime = 0x110A,
            GetAutoExposureEnable = 0x1009,
            SetAutoExposureEnable = 0x1109,
            GetSubtractDark = 0x100E,
            SetSubtractDark = 0x110E,
            GetIntensityUnit = 0x100F,
            SetIntensityUnit = 0x110F,
            GetWavelengthCoeff0 = 0x201C,
            GetUserDataMaxSize = 0x2014,
            GetSupplyVoltage = 0x3008,
            EnterBootloader = 0xFF,
            GetDateTime = 0x4005,
            SetDateTime = 0x4105,
            /// <summary>
            /// Get one of the calibration spectra depending on the value sent in the Param field.
            /// </summary>
            GetCalibrSpectrum = 0x4006, // Plus 'CalibrSpectra' value.
            /// <summary>
            /// Set one of the calibration spectra in the device. One of the possible values in the 'CalibrSpectra' enumeration is provided for the command.
            /// </summary>
            SetCalibrSpectrum = 0x4106, // Plus 'CalibrSpectra' value

            /// <summary>
            /// This command is send to check the interface stability. It is an integrity check command. The command
            /// sends back the ReceivedDataLength.
            /// </summary>
            GetTestZeroLengthPacket = 0x400D, // + command length
            /// <summary>
            /// This command is send to check the interface stability when writing data. It is an integrity
            /// check command.
            /// </summary>
            SetTestZeroLengthPacket = 0x410D, // + command length
        }
        /// <summary>
        /// Returns a list of available PridaZo spectrometers connected to this computer.
        /// </summary>
        /// <returns>
        /// An array of PridaZoSpectrometer objects representing each of the available analog spectrometers.
        /// </returns>
        public static PridaZoSpectrometer[] FindDevices()
        {
            System.Collections.Generic.List<PridaZoSpectrometer> foundDevices = new System.Collections.Generic.List<PridaZoSpectrometer>();

            string[] devicePaths = WinUsbInterface.FindInterfaces();
            foreach (string devicePath in devicePaths)
            {
                // Only paths with this prefix are probed, compared case-sensitively; paths with
                // the excluded prefix below are skipped before any object is built.
                if (devicePath.StartsWith(@"\\?\usb#vid_354f&pid_01"))
                {
                    if (devicePath.StartsWith(@"\\?\usb#vid_354f&pid_0103"))
                        continue;
                    // Construction only checks availability and does not open the device, so
                    // callers must call Open on each returned object.
                    PridaZoSpectrometer newSpectrometer = new PridaZoSpectrometer(devicePath);
                    if (newSpectrometer.IsAvailable)
                    {
                        foundDevices.Add(newSpectrometer);
                    }
                }
            }

            return foundDevices.ToArray();
        }

        /// <summary>
        /// Creates the interface wrapper without opening it; IsAvailable is fixed here and never
        /// refreshed.
        /// </summary>
        public PridaZoSpectrometer(string devicePath)
        {
            usb = new WinUsbInterface(devicePath);
            IsAvailable = usb.IsAvailable;
        }

        public bool IsAvailable { get; }

        public override void Open()
        {
            // Reopening closes first, which also sends StandBy to the device.
            if (IsOpen)
            {
                Close();
            }

            // Opened before the try so that the catch below can close it again.
            usb.Open();

            // Any failure below, including a bad supply voltage, closes the interface and
            // rethrows, so a failed Open leaves the object closed.
            try
            {
                // Sends command code 0, named Reset in Cmd, before any settings are read.
                Write(0);

                // Must come first, as UpdateTimeInDevice and the calibration-spectrum methods
                // compare against softwareVersion.
                softwareVersion = ReadVersion((int)Cmd.GetSoftwareVersion);
                pixelCount = ReadInt((int)Cmd.GetPixelCount);

                // Wavelengths come from a cubic polynomial in the pixel index, evaluated in Horner
                // form: with coefficients c0..c3, pixel 10 gets c0 + 10·c1 + 100·c2 + 1000·c3.
                int numberOfWlCoeffs = 4;
                float[] wlCoeffs = new float[numberOfWlCoeffs];
                for (int i = 0; i < numberOfWlCoeffs; i++)
                {
                    wlCoeffs[i] = ReadFloat((int)Cmd2.GetWavelengthCoeff0 + i);
                }
                wavelengths = new float[PixelCount];
                for (int i = 0; i < pixelCount; i++)
                {
                    wavelengths[i] = wlCoeffs[0] + (wlCoeffs[1] + (wlCoeffs[2] + wlCoeffs[3] * i) * i) * i;
                }
                // Device times are microseconds, so multiplying by 1e-6 turns 200000 into 0.2 s;
                // the maximum is also floored to whole seconds, so 10500000 µs becomes 10 s.
                minExposureTime = ReadInt((int)Cmd.GetMinExposureTime) * 1.0E-6f;
                maxExposureTime = (float)Math.Floor(ReadInt((int)Cmd.GetMaxExposureTime) * 1.0E-6f);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1.0E-6f;

                maxAveraging = ReadInt((int)Cmd.GetMaxAveraging);
                averaging = ReadInt((int)Cmd.GetAveraging);

                autoExposure = ReadInt((int)Cmd2.GetAutoExposureEnable) != 0;
                autoExposureTime = ReadInt((int)Cmd2.GetAutoExposureTime) * 1.0E-6f;

                subtractDark = ReadInt((int)Cmd2.GetSubtractDark) != 0;
                intensityUnit = (SpectrIntensityUnits)ReadInt((int)Cmd2.GetIntensityUnit);

                // Runs after softwareVersion is known, because the clock is only sent to firmware
                // at or above minFirmwareDateTime.
                UpdateTimeInDevice();

                // Checked last; a voltage outside 4.3 to 5.6 V throws into the catch below, which
                // closes the interface even though all settings were read.
                float supplyVoltage = ReadFloat((int)Cmd2.GetSupplyVoltage);
                if (supplyVoltage < 4.3f)
                    throw new Exception("Supply voltage is too low (" + supplyVoltage.ToString("0.00") + " V).");
                if (supplyVoltage > 5.6f)
                    throw new Exception("Supply voltage is too high (" + supplyVoltage.ToString("0.00") + " V).");
            }
            catch
            {
                usb.Close();
                throw;
            }
        }
        public override void Close()
        {
            if (usb.IsOpen)
            {
                // StandBy is best effort: errors are swallowed so the USB handle is still closed
                // when the device no longer answers.
                try
                {
                    Write((int)Cmd.StandBy);
                }
                catch (Exception)
                {
                    // Do nothing.
                }
                usb.Close();
            }
        }
        public override bool IsOpen
        {
            get { return usb.IsOpen; }
        }
        public override string DevicePath
        {
            get { return usb.DevicePath; }
        }
        public override string DeviceName
        {
            get { return usb.Product; }
        }
        public override string Manufacturer
        {
            get { return usb.Manufacturer; }
        }
        public override string SerialNumber
        {
            get { return usb.SerialNumber; }
        }
        public override string ToString()
        {
            return DeviceName + " (s/n: " + SerialNumber + ")";
        }

        public override float ActualTemperature
        {
            // Queries the device on every read rather than caching, so the interface must be open.
            get { return ReadFloat((int)Cmd.GetTemperature); }
        }

        public override int PixelCount
        {
            get { return pixelCount; }
        }
        public override float[] Wavelengths
        {
            get { return wavelengths; }
        }
        public virtual Version SoftwareVersion
        {
            get { return softwareVersion; }
        }

        public virtual Version HardwareVersion
        {
            get
            {
                // Not cached either; each read sends a command.
                return ReadVersion((int)Cmd.GetHardwareVersion);
            }
        }
        public virtual bool AutoExposure
        {
            get
            {
                return autoExposure;
            }
            set
            {
                // The device is written first; if WriteInt throws, the cached field keeps its old
                // value. The other setters use the same order.
                WriteInt((int)Cmd2.SetAutoExposureEnable, value ? 1 : 0);
                autoExposure = value;
            }
        }
        public virtual float AutoExposureTime
        {
            get
            {
                return autoExposureTime;
            }
            set
            {
                // Seconds become whole microseconds, rounded by Convert.ToUInt32, e.g. 0.25 s is
                // sent as 250000; a negative value or one beyond UInt32.MaxValue µs throws
                // OverflowException, and the int cast passes larger values as the same four bytes.
                WriteInt((int)Cmd2.SetAutoExposureTime, (int)Convert.ToUInt32(value * 1.0E6f));
                autoExposureTime = value;
            }
        }
        public override float ExposureTime
        {
            get
            {
                return exposureTime;
            }
            set
            {
                // Same conversion as AutoExposureTime: 0.0015 s is sent as 1500.
                WriteInt((int)Cmd.SetExposureTime, (int)Convert.ToUInt32(value * 1.0E6f));
                exposureTime = value;
            }
        }
        public override float MinExposureTime
        {
            get
            {
                return minExposureTime;
            }
        }
        public override float MaxExposureTime
        {
            get
            {
                return maxExposureTime;
            }
        }
        public override int Averaging
        {
            get
            {
                return averaging;
            }
            set
            {
                // A value equal to the cache sends nothing; while auto exposure is on,
                // GetSpectrumData and CancelExposure refresh the cache from the device so this
                // comparison follows firmware changes.
                if (value != averaging)
                {
                    WriteInt((int)Cmd.SetAveraging, value);
                    averaging = value;
                }
            }
        }
        public override int MaxAveraging
        {
            get
            {
                return maxAveraging;
            }
        }

        public override void StartExposure(int NumSpectra)
        {
            // Refreshes the device clock (at most once a minute) before acquisition starts;
            // NumSpectra travels as the command parameter.
            UpdateTimeInDevice();
            WriteInt((int)Cmd.StartExposure, NumSpectra);
        }

        public virtual void TakeDarkSpectrum()
        {
            UpdateTimeInDevice();
            Write((int)Cmd2.TakeDarkSpectrum);
        }
        public virtual void TakeReferenceSpectrum()
        {
            UpdateTimeInDevice();
            Write((int)Cmd2.TakeReferenceSpectrum);
        }

        private void UpdateTimeInDevice()
        {
            // Older firmware gets no clock write at all.
            if (softwareVersion >= minFirmwareDateTime)
            {
                DateTime now = DateTime.Now;
                if (now > nextTimeUpdate)
                {
                    // Time of day in 0.1 ms: 12:00:00 is 43200000 ms, sent as 432000000, which
                    // stays below Int32.MaxValue for any time of day; the date is whole days since
                    // date0, both taken from local time.
                    int time = (int)(now.TimeOfDay.TotalMilliseconds * 10.0);  // 0.1 ms unit.
                    int date = (int)(now.Date - date0).TotalDays;
                    WriteTwoInts((int)Cmd2.SetDateTime, time, date);
                    // Throttles clock writes to one per minute.
                    nextTimeUpdate = now + TimeSpan.FromMinutes(1);
                }
            }
        }

        public override void CancelExposure()
        {
            Write((int)Cmd.CancelExposure);
            // Below values are critical because FW also affects internal AE calculations while CCD is still integrating. Therefore they need to be read back here.
            if (autoExposure)
            {
                averaging = ReadInt((int)Cmd.GetAveraging);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1.0E-6f;
            }
        }

        /// <summary>
        /// Gets the current status of the spectrometer hardware and the number of available spectra to read.
        /// </summary>
        public override SpectrStatus GetStatus(out int AvailableSpectra)
        {
            if (!IsOpen)
            {
                // A closed interface reports NotConnected instead of letting SendReceiveMessage
                // throw.
                AvailableSpectra = 0;
                return SpectrStatus.NotConnected;
            }
            int response = ReadInt((int)Cmd.GetStatus);
            // The reply packs the number of ready spectra in bits 8 to 23 and the status in the
            // low byte: 0x0302 gives 3 spectra and status 2, TakingSpectrum.
            AvailableSpectra = (response >> 8) & 0xFFFF;
            response &= 0xFF;
            if (response < 0)
                throw new Exception("Device status " + response.ToString() + " indicates an error.");
            return (SpectrStatus)response;
        }

        public override SpectrumData GetSpectrumData()
        {
            // ReadBulk returns the full reply length including the status word; the spectrum must
            // be converted before the next command overwrites replyBuffer.
            int len = ReadBulk((int)Cmd.GetSpectrum);
            SpectrumData spd = ConvertSpectrumFromDevice(replyBuffer, len);
            // In auto exposure mode the firmware changes averaging and exposure time between
            // spectra, so both are read back after each spectrum.
            if (autoExposure)
            {
                averaging = ReadInt((int)Cmd.GetAveraging);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1.0E-6f;
            }
            return spd;
        }

        protected byte[] ConvertSpectrumToDevice(SpectrumData spd)
        {
            // 64 header bytes followed by 4 bytes per pixel, so 2048 pixels need 8256 bytes;
            // spd.Values must hold at least PixelCount values.
            byte[] buffer = new byte[64 + spd.PixelCount * 4];

            SpectrumHeader header;
            header.ExposureTime = Convert.ToUInt32(spd.ExposureTime * 1.0E6f);
            header.Averaging = (uint)spd.Averaging;
            header.LoadLevel = spd.LoadLevel;
            header.SensorTemperature = spd.SensorTemperature;
            header.PixelCount = (ushort)spd.PixelCount;
            header.PixelFormat = 0;
            header.VersionNumber = 0;
            header.ExposureSettings = (ushort)spd.ExposureSettings;
            header.AppliedProcessing = (ushort)spd.AppliedProcessing;
            header.DarkAvg = spd.DarkAvg;
            header.ReadoutNoise = spd.ReadoutNoise;
            // Detailed description of whole expression: concatenate all to one string => cut to 23 chars => assign to byte array with zero termination.
            string textInfo = spd.Name + "\0" + spd.IntensityUnit + "\0" + spd.Sample;
            const int SpectrumHeaderNameMaxLength = 24;
            if (textInfo.Length > SpectrumHeaderNameMaxLength - 1)
                textInfo = textInfo.Substring(0, SpectrumHeaderNameMaxLength - 1);
            header.Name = textInfo + "\0";
            // Time stamps at or before date0, including default(DateTime), are stored as zero time
            // and date.
            if (spd.TimeStamp > date0)
            {
                header.Time = (uint)(spd.TimeStamp.TimeOfDay.TotalMilliseconds * 10.0); // 0.1 ms unit.
                header.Date = (uint)(spd.TimeStamp.Date - date0).TotalDays;
            }
            else
            {
                header.Time = 0;
                header.Date = 0;
            }

            // The buffer is pinned only while the header is marshalled into its first 64 bytes;
            // the pixel values are copied afterwards with BlockCopy.
            GCHandle headerHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            Marshal.StructureToPtr(header, headerHandle.AddrOfPinnedObject(), true);
            headerHandle.Free();
            System.Buffer.BlockCopy(spd.Values, 0, buffer, 64, spd.PixelCount * 4);
            return buffer;
        }

        protected SpectrumData ConvertSpectrumFromDevice(byte[] buffer, int length)
        {
            // The reply holds the status word, the header and the pixel values.
            GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            // The header is decoded before the length is validated; a reply too short for its own
            // pixel count then throws below.
            SpectrumHeader header = Marshal.PtrToStructure<SpectrumHeader>(bufferHandle.AddrOfPinnedObject() + 4);
            bufferHandle.Free();
            // Expected length is 4 + 64 + 4·pixels, e.g. 8260 bytes for 2048 pixels; any mismatch
            // throws, so a truncated reply is never returned.
            if (length != 4 + 64 + header.PixelCount * 4)
                throw new Exception("Unexpected number of bytes " + length.ToString() + " in received spectrum.");

            SpectrumData spd = new SpectrumData();
            spd.Values = new float[header.PixelCount];
            System.Buffer.BlockCopy(buffer, 4 + 64, spd.Values, 0, header.PixelCount * 4);
            spd.ExposureTime = header.ExposureTime * 1.0E-6f;
            spd.Averaging = (int)header.Averaging;
            spd.LoadLevel = header.LoadLevel;
            spd.SensorTemperature = header.SensorTemperature;
            spd.ExposureSettings = (SpectrumData.ExposureSettingsValues)header.ExposureSettings;
            spd.AppliedProcessing = (SpectrumData.ProcessingValues)header.AppliedProcessing;
            spd.DarkAvg = header.DarkAvg;
            spd.ReadoutNoise = header.ReadoutNoise;
            // The name field holds name, intensity unit and sample, separated by zeros.
            string[] textInfo = System.Text.Encoding.ASCII.GetString(buffer, 4 + 32, 24).Split('\0');
            spd.Name = textInfo[0];
            spd.IntensityUnit = textInfo.Length > 1 ? textInfo[1] : "";
            spd.Sample = textInfo.Length > 2 ? textInfo[2] : "";
            // Inverse of ConvertSpectrumToDevice: days since date0 plus Time in 0.1 ms steps, so
            // 432000000 becomes 12:00:00; a zero header gives date0 itself.
            spd.TimeStamp = date0 + TimeSpan.FromDays(header.Date) + TimeSpan.FromMilliseconds(header.Time * 0.1);
            return spd;
        }

        public override float[] GetSpectrum()
        {
            // Discards the header, but still refreshes the cached auto exposure values through
            // GetSpectrumData.
            return GetSpectrumData().Values;
        }

        /// <summary>
        /// Reads one of the spectra that are used for calibration (dark, reference, etc.) from the device's non-volatile memory.
        /// </summary>
        /// <param name="index">
        /// Index into the calibration spectra to be read. Possible indices are stored in the CalibrSpectra enumeration.
        /// </param>
        public virtual SpectrumData ReadCalibrSpectrum(CalibrSpectra index)
        {
            if (softwareVersion < minFirmwareCalibrSpectra)
                throw new Exception("Not currently supported by the device. Please update the firmware.");
            // The index is added to the command code, e.g. DarkSpectrum (3) gives 0x4006 + 3 =
            // 0x4009; a reply of only the 4-byte status word means nothing is stored and yields
            // null.
            int len = ReadBulk((int)Cmd2.GetCalibrSpectrum + (int)index);
            if (len == 4)
                return null;
            return ConvertSpectrumFromDevice(replyBuffer, len);
        }

        /// <summary>
        /// Writes one of the spectra needed for calibration (dark, reference, etc.) to the device.
        /// </summary>
        /// <param name="index">
        /// Index of the calibration spectrum to be written. Possible indices are enumerated in the CalibrSpectra enumeration.
        /// </param>
        /// <param name="spd">
        /// The data of the calibration spectrum. If this parameter is left null, the spectrum is deleted.
        /// </param>
        /// <param name="passcode">
        /// The passcode required to overwrite the factory calibration stored in flash ROM.
        /// </param>
        public virtual void WriteCalibrSpectrum(CalibrSpectra index, SpectrumData spd, int passcode)
        {
            if (softwareVersion < minFirmwareCalibrSpectra)
                throw new Exception("Not currently supported by the device. Please update the firmware.");
            // A null spectrum sends the command with no payload, which the summary describes as
            // deleting it.
            byte[] data = spd == null ? new byte[0] : ConvertSpectrumToDevice(spd);
            // Overwriting calibration spectra is not possible without passcode.
            if (index == CalibrSpectra.OffsetSpectrum || index == CalibrSpectra.FactoryDark || index == CalibrSpectra.FactorySensCal)
            {
                // For OffsetSpectrum, FactoryDark and FactorySensCal the passcode occupies bytes 4
                // to 7, ahead of the spectrum; the other indices put the spectrum right after the
                // command code.
                WriteBulk((int)Cmd2.SetCalibrSpectrum + (int)index, passcode, data);
            }
            else
            {
                WriteBulk((int)Cmd2.SetCalibrSpectrum + (int)index, data);
            }
        }

        /// <summary>
        /// Restores the factory calibration for the specified calibration spectrum.
        /// </summary>
        /// <param name="index">
        /// Index of the calibration spectrum. Only the DarkSpectrum and SensitivityCal values are actually considered.
        /// </param>
        public virtual void RestoreFactoryCalibration(CalibrSpectra index)
        {
            // Only DarkSpectrum and SensitivityCal have restore commands; any other index throws
            // before anything is sent.
            if (index == CalibrSpectra.DarkSpectrum)
            {
                Write((int)Cmd2.RestoreFactoryDarkSpectrum);
            }
            else if (index == CalibrSpectra.SensitivityCal)
            {
                Write((int)Cmd2.RestoreFactorySensitivityCal);
            }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Reads a custom user data buffer from the device's non-volatile memory.
        /// </summary>
        public virtual byte[] ReadUserData()
        {
            // ReadBulk counts the 4-byte status word, which is removed here; a reply of only that
            // word means no stored data.
            int len = ReadBulk((int)Cmd.GetUserData) - 4;
            if (len == 0)
                throw new InvalidOperationException("No user data stored in device.");
            byte[] data = new byte[len];
            Array.Copy(replyBuffer, 4, data, 0, len);
            return data;
        }

        /// <summary>
        /// Writes a custom user data buffer to the device's non-volatile memory. The length of this buffer can be limited by the device.
        /// </summary>
        public virtual void WriteUserData(byte[] data)
        {
            // The limit is queried from the device on every call; data must not be null, and an
            // oversize buffer throws before anything is written.
            int maxLen = ReadInt((int)Cmd2.GetUserDataMaxSize);
            if (data.Length > maxLen)
            {
                throw new ArgumentException("User data exceeds the maximum size of " + maxLen + " bytes.");
            }
            WriteBulk((int)Cmd.SetUserData, data);
        }


        public virtual bool SubtractDark
        {
            get
            {
                return subtractDark;
            }
            set
            {
                WriteInt((int)Cmd2.SetSubtractDark, value ? 1 : 0);
                subtractDark = value;
            }
        }
        public virtual SpectrIntensityUnits IntensityUnit
        {
            get
            {
                return intensityUnit;
            }
            set
            {
                WriteInt((int)Cmd2.SetIntensityUnit, (int)value);
                intensityUnit = value;
            }
        }
        /// <summary>
        /// Tests the interface for entire protocol communication.
        /// </summary>
        public void TestCommunication()
        {
            // For each total length from 9 to 1099 bytes, the device is asked for a reply of that
            // length and then sent a message of the same length: 8 bytes of command and length
            // plus i - 8 zero bytes. Every length in the range is covered, so sizes ending exactly
            // on a USB packet boundary are included.
            for (int i = 9; i < 1100; i++)
            {
                if (ReadBulk((int)Cmd2.GetTestZeroLengthPacket, i) != i)
                    throw new CommunicationException("Unexpected number of bytes returned.");
                byte[] tmpBuf = new byte[i - 8];
                WriteBulk((int)Cmd2.SetTestZeroLengthPacket, i, tmpBuf);
            }
        }

        #region communication
        protected void Write(int cmd)
        {
            // Keeps only the low two bytes of cmd, little-endian, plus two zero bytes, e.g.
            // CancelExposure (0x05) goes out as 05 00 00 00.
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
        }
        public void WriteInt(int cmd, int value)
        {
            // Command in bytes 0 to 3 and value in bytes 4 to 7, both little-endian.
            byte[] buffer = new byte[8];
            CopyIntToByteArray(cmd, buffer, 0);
            CopyIntToByteArray(value, buffer, 4);
            SendReceiveMessage(buffer, replyBuffer);
        }
        public void WriteTwoInts(int cmd, int value1, int value2)
        {
            byte[] buffer = new byte[12];
            CopyIntToByteArray(cmd, buffer, 0);
            CopyIntToByteArray(value1, buffer, 4);
            CopyIntToByteArray(value2, buffer, 8);
            SendReceiveMessage(buffer, replyBuffer);
        }
        private void WriteFloat(int cmd, float value)
        {
            byte[] buffer = new byte[8];
            CopyIntToByteArray(cmd, buffer, 0);
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, buffer, 4, 4);
            SendReceiveMessage(buffer, replyBuffer);
        }

        public string ReadString(int cmd)
        {
            int count = SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
            // Takes the ASCII text after the status word up to the first zero byte within the
            // received count, or to the end of the reply; a 10-byte reply with "ABC\0" at offset 4
            // gives "ABC".
            int nullOffset = Array.IndexOf<byte>(replyBuffer, 0x00, 4, count - 4);
            if (nullOffset < 0)
                nullOffset = count;
            return System.Text.Encoding.ASCII.GetString(replyBuffer, 4, nullOffset - 4);
        }
        public int ReadInt(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
            // The value follows the 4-byte status word and is decoded by BitConverter in host byte
            // order.
            return BitConverter.ToInt32(replyBuffer, 4);
        }
        protected float ReadFloat(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
            return BitConverter.ToSingle(replyBuffer, 4);
        }
        protected Version ReadVersion(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
            // Bytes 4 to 7 are taken in reverse, so reply bytes 01 08 00 04 become version
            // 4.0.8.1.
            return new Version(replyBuffer[7], replyBuffer[6], replyBuffer[5], replyBuffer[4]);
        }

        protected int ReadBulk(int cmd)
        {
            // Returns the reply length including the status word; the payload stays in replyBuffer
            // only until the next command.
            return SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
        }

        protected int ReadBulk(int cmd, int page)
        {
            byte[] buffer = new byte[8];
            CopyIntToByteArray(cmd, buffer, 0);
            // The page value travels in bytes 4 to 7; TestCommunication uses it as the requested
            // reply length.
            CopyIntToByteArray(page, buffer, 4);
            return SendReceiveMessage(buffer, replyBuffer);
        }

        protected void WriteBulk(int cmd, byte[] data)
        {
            // One message of command code plus raw data; data must not be null, and an empty array
            // sends the command alone.
            byte[] buffer = new byte[data.Length + 4];
            CopyIntToByteArray(cmd, buffer, 0);
            System.Array.Copy(data, 0, buffer, 4, data.Length);
            SendReceiveMessage(buffer, replyBuffer);
        }
        protected void WriteBulk(int cmd, int param, byte[] data)
        {
            byte[] buffer = new byte[data.Length + 8];
            CopyIntToByteArray(cmd, buffer, 0);
            CopyIntToByteArray(param, buffer, 4);
            System.Array.Copy(data, 0, buffer, 8, data.Length);
            SendReceiveMessage(buffer, replyBuffer);
        }

        /// <summary>
        /// Copies one int to an array of bytes.
        /// </summary>
        /// <param name="integer">
        /// Integer to be copied.
        /// </param>
        /// <param name="array">
        /// Array (buffer) to which the values of the int should be copied.
        /// </param>
        /// <param name="byteOffset">
        /// Byte offset into the array where the data of the int should be copied.
        /// </param>
        protected void CopyIntToByteArray(int integer, byte[] array, int byteOffset)
        {
            // Little-endian byte order, e.g. 0x410B becomes 0B 41 00 00.
            array[byteOffset++] = (byte)integer;
            array[byteOffset++] = (byte)(integer >> 8);
            array[byteOffset++] = (byte)(integer >> 16);
            array[byteOffset] = (byte)(integer >> 24);
        }
        public virtual int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer)
        {
            if (usb == null || !usb.IsOpen)
            {
                throw new Exception("Interface is closed.");
            }

            // Each command is one write followed by one read into the given buffer; callers pass
            // the shared replyBuffer field, so a result must be used before the next command
            // overwrites it.
            usb.Write(sendMessage, sendMessage.Length);
            int rxBytes = usb.Read(replyBuffer, replyBuffer.Length);
            if (rxBytes == 0)
                throw new CommunicationException("No reply from device.");

            if (rxBytes < 4)
                throw new CommunicationException("Not enough bytes received from device.");
            // The upper bits of the status word carry the error class and the low byte a detail:
            // 0x0201 is class 2, invalid parameter, while 0x0000 to 0x00FF count as success.
            int errorCode = BitConverter.ToInt32(replyBuffer, 0);
            if ((errorCode >> 8) != 0)
            {
                string cmdErrString = " (cmd:" + BitConverter.ToInt32(sendMessage, 0).ToString("X4") + " err:" + errorCode.ToString("X4") + ").";
                switch (errorCode >> 8)
                {
                    case 0x01:
                        throw new ArgumentException("Unknown command code" + cmdErrString);
                    case 0x02:
                        throw new ArgumentException("Invalid parameter sent to device" + cmdErrString);
                    case 0x04:
                        throw new InvalidOperationException("This operation is currently not allowed" + cmdErrString);
                    case 0x05:
                        throw new NotSupportedException("The device does not support this operation" + cmdErrString);
                    case 0x06:
                        throw new ArgumentException("Invalid passcode for this operation" + cmdErrString);
                    case 0x07:
                        throw new CommunicationException("A communication error occurred" + cmdErrString);
                    case 0x08:
                        throw new Exception("Internal error received from device" + cmdErrString);
                    case 0x0A:
                        // For class 0x0A only 0x0A01 is reported as a checksum error; any other
                        // detail byte is reported as empty memory.
                        throw new Exception("Cannot read from device memory (" + ((errorCode == 0x0A01) ? "checksum error" : "is empty") + ").");
                    case 0x0B:
                        // The detail byte indexes ProcErrMessages, e.g. 0x0B02 gives "Dark
                        // spectrum missing"; a detail past the table falls back to the command and
                        // error codes.
                        throw new Exception("Spectrum processing error: " + (((errorCode & 0xFF) < ProcErrMessages.Length) ? ProcErrMessages[errorCode & 0xFF] : cmdErrString));
                    default:
                        throw new Exception("Error code 0x" + errorCode.ToString("X4") + " received from device" + cmdErrString);
                }
            }
            // A bare command whose first byte is 0x02 or 0xFF (EnterBootloader), with the other
            // three bytes zero, makes the device restart, so after a successful reply the handle
            // is closed here and IsOpen turns false.
            if (sendMessage[0] == 0x02 || sendMessage[0] == 0xFF)
            {
                if (sendMessage[1] == 0 && sendMessage[2] == 0 && sendMessage[3] == 0)
                {
                    // The device will re-start as a new device.
                    usb.Close();
                }
            }
            return rxBytes;
        }

        /// <summary>
        /// Sized for the largest reply: a spectrum reply needs 68 + 4·pixels bytes, so up to 4106
        /// pixels fit.
        /// </summary>
        protected byte[] replyBuffer = new byte[16384 + 108];
        /// <summary>
        /// Indexed by the low byte of a 0x0Bxx status word; entry 0 is empty.
        /// </summary>
        private string[] ProcErrMessages = new string[]{
            "",
            "Pixel count mismatch",
            "Dark spectrum missing",
            "Reference spectrum missing",
            "Sensitivity calibration missing",
        };
        #endregion communication
    }
}
