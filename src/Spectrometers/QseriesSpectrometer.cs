/*
 * Drives Q-series spectrometers over WinUSB. The product ID picks a device type. For the PridaZo
 * type most operations are passed to the PridaZoSpectrometer base. Other types use a simpler
 * protocol handled here: exposures start by command, spectra are parsed from a fixed binary
 * layout, and dark subtraction, reference ratios, unit conversion and auto exposure are computed
 * on the host. For these types, dark and reference spectra live only in memory and are stored by
 * GetSpectrumData after TakeDarkSpectrum or TakeReferenceSpectrum. numSpectraRemaining counts
 * requested spectra so that GetStatus reports a busy device and GetSpectrumData starts the next
 * exposure.
 */
using System;
using System.Collections.Generic;

namespace DeviceClasses
{
    public class QseriesSpectrometer : PridaZoSpectrometer
    {
        private enum DeviceType { Unknown = -1, Default, Qmini, Qred, Qwave, Qneo, Smini, Sred, Spectra, PridaZo };
        /// <summary>
        /// Product IDs in the same order as DeviceType from Default onward, so the index of a PID
        /// is its enum value. A PID not in the list gives -1, which is Unknown.
        /// </summary>
        private int[] devPID = new int[] { 0x200, 0x208, 0x209, 0x20A, 0x20F, 0x20C, 0x20D, 0x20E, 0x103 };

        private DeviceType devType;

        private enum ExposureTypes { Normal, DarkSpectrum, ReferenceSpectrum }

        /// <summary>
        /// Bit flags of the processing-steps word, read with 0x1002 and written with 0x1102 on
        /// non-PridaZo devices. Only NormalizeExposureTime and SensitivityCalibration are read or
        /// changed here.
        /// </summary>
        [Flags]
        public enum OldProcSteps
        {
            AdjustOffset = 0x0001, // control
            CorrectNonlinearity = 0x0002, // control - QCLASS only
            RemovePermanentBadPixels = 0x0003, // control
            SubtractDark = 0x0008, // always on
            RemoveTemporaryBadPixels = 0x0010, // switch
            CompensateStraylight = 0x0020, // switch
            NormalizeExposureTime = 0x0040, // corr.Y -> counts/ms, control (also sets ADC scale)
            SensitivityCalibration = 0x0080, // corr.Y -> calibr.unit, control
            CorrectPRNU = 0x0100, // control
            AdditionalFiltering = 0x0200, // control
            ScaleTo16BitRange = 0x0400, // sets ADC scale to 16 bit, control
        };

        /// <summary>
        /// Spectra still expected. A positive count goes down by one per spectrum read, 0 means
        /// none is pending, and a negative value is never decremented, so exposures keep
        /// restarting.
        /// </summary>
        protected int numSpectraRemaining;
        private SpectrumData darkSpectrum;
        private SpectrumData refSpectrum;

        /// <summary>
        /// Set by the Take methods and reset to Normal once GetSpectrumData has stored the result.
        /// </summary>
        private ExposureTypes exposureType;

        public QseriesSpectrometer(string devicePath) : base(devicePath)
        {
            devType = (DeviceType)Array.IndexOf(devPID, usb.PID);
        }

        public static QseriesSpectrometer[] FindDevices()
        {
            List<QseriesSpectrometer> tmpDevices = new List<QseriesSpectrometer>();
            // Every WinUSB interface with this GUID is tried, and only those reporting IsAvailable
            // are returned.
            string[] devPaths = WinUsbInterface.FindInterfaces(DeviceInterfaceGuid);
            foreach (string s in devPaths)
            {
                QseriesSpectrometer q = new QseriesSpectrometer(s);
                if (q.IsAvailable)
                    tmpDevices.Add(q);
            }
            return tmpDevices.ToArray();
        }

        public override void Open()
        {
            if (IsOpen)
                Close();
            usb.Open();

            try
            {
                // Write(0) comes first, then the configuration is read. The cached fields below
                // reflect the device as it was at open time.
                Write(0);
                softwareVersion = ReadVersion((int)Cmd.GetSoftwareVersion);
                pixelCount = ReadInt((int)Cmd.GetPixelCount);

                wavelengths = new float[PixelCount];
                // One bulk reply holds all wavelengths as four-byte floats after the 4-byte status
                // word, so pixel i sits at offset 4 + 4i.
                ReadBulk((int)Cmd.GetWavelengths); // all pixel wavelengths at once
                for (int i = 0; i < pixelCount; i++)
                    wavelengths[i] = BitConverter.ToSingle(replyBuffer, i * 4 + 4);

                // Times arrive in microseconds and are stored in seconds, so 5000 gives 0.005 s.
                // The maximum is rounded down to whole seconds.
                minExposureTime = ReadInt((int)Cmd.GetMinExposureTime) * 1e-6f;
                maxExposureTime = (float)Math.Floor(ReadInt((int)Cmd.GetMaxExposureTime) * 1e-6f);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1e-6f;

                maxAveraging = ReadInt((int)Cmd.GetMaxAveraging);
                averaging = ReadInt((int)Cmd.GetAveraging);

                numSpectraRemaining = 0;

                if (devType == DeviceType.PridaZo)
                {
                    subtractDark = ReadInt((int)Cmd2.GetSubtractDark) != 0;
                    intensityUnit = (SpectrIntensityUnits)ReadInt((int)Cmd2.GetIntensityUnit);
                }
                else
                {
                    // On other types the unit is derived from the processing steps only while it
                    // is still Counts, so a unit already set is kept. Calibration takes precedence
                    // over exposure-time normalisation.
                    if (intensityUnit == SpectrIntensityUnits.Counts)
                    {
                        OldProcSteps st = (OldProcSteps)ReadInt(0x1002);
                        if ((st & OldProcSteps.SensitivityCalibration) != 0)
                            intensityUnit = SpectrIntensityUnits.Calibrated;
                        else if ((st & OldProcSteps.NormalizeExposureTime) != 0)
                            intensityUnit = SpectrIntensityUnits.CountsPerMs;
                    }
                }
            }
            catch // cannot communicate with device, close it again
            {
                // Any failure after opening closes the interface again and rethrows the exception.
                usb.Close();
                throw;
            }
        }

        public override void Close()
        {
            numSpectraRemaining = 0;
            base.Close();
        }

        public override bool AutoExposure
        {
            get { return autoExposure; }
            set
            {
                if (devType == DeviceType.PridaZo)
                {
                    base.AutoExposure = value;
                    return;
                }
                autoExposure = value;
            }
        }

        public override float AutoExposureTime
        {
            get { return autoExposureTime; }
            set
            {
                if (devType == DeviceType.PridaZo)
                {
                    base.AutoExposureTime = value;
                    return;
                }
                // Outside the PridaZo path the value must lie within the device's exposure range.
                // A current exposure time above the new limit is lowered to it.
                if (value < minExposureTime || value > maxExposureTime)
                    throw new ArgumentOutOfRangeException("Invalid auto exposure time.");
                autoExposureTime = value;
                if (exposureTime > autoExposureTime)
                    ExposureTime = autoExposureTime; //min & max. exposure time are defined through autoExpTime as well
            }
        }

        public override void StartExposure(int NumSpectra)
        {
            if (devType == DeviceType.PridaZo)
            {
                base.StartExposure(NumSpectra);
                return;
            }
            // Non-PridaZo start: record the kind of exposure, trigger one exposure and set how
            // many spectra to expect. TakeDarkSpectrum and TakeReferenceSpectrum do the same with
            // a count of 1.
            exposureType = ExposureTypes.Normal;
            // write Timing:StartExposure to random device for syncronization
            WriteInt((int)Cmd.StartExposure, 1);
            numSpectraRemaining = NumSpectra;
        }

        public override void TakeDarkSpectrum()
        {
            if (devType == DeviceType.PridaZo)
            {
                base.TakeDarkSpectrum();
                return;
            }
            exposureType = ExposureTypes.DarkSpectrum;
            WriteInt((int)Cmd.StartExposure, 1);
            numSpectraRemaining = 1;
        }

        public override void TakeReferenceSpectrum()
        {
            if (devType == DeviceType.PridaZo)
            {
                base.TakeReferenceSpectrum();
                return;
            }
            exposureType = ExposureTypes.ReferenceSpectrum;
            WriteInt((int)Cmd.StartExposure, 1);
            numSpectraRemaining = 1;
        }


        public override void CancelExposure()
        {
            // Sent for every device type, without the PridaZo dispatch that most other members
            // use.
            Write((int)Cmd.CancelExposure);
            numSpectraRemaining = 0;
        }

        public override SpectrStatus GetStatus(out int AvailableSpectra)
        {
            // The base status is refined here. An idle device is reported as taking a spectrum
            // while more spectra are expected than are available, or while the count is negative.
            SpectrStatus s = base.GetStatus(out AvailableSpectra);
            if (s == SpectrStatus.Idle)
            {
                if (numSpectraRemaining > AvailableSpectra || numSpectraRemaining < 0)
                    s = SpectrStatus.TakingSpectrum;
            }
            return s;
        }

        public override SpectrumData GetSpectrumData()
        {
            if (devType == DeviceType.PridaZo)
                return base.GetSpectrumData();
            // The reply is a 52-byte header plus one four-byte float per pixel, so 1000 pixels
            // need 4052 bytes. Header offsets: 4 exposure time in µs, 8 averaging, 12 device time,
            // 16 load level, 20 sensor temperature, 24 pixel count, 26 pixel format (only 0 is
            // accepted), 28 status flags, 30 spectrum type, 32 convergence flag, 44 dark average,
            // 48 readout noise.
            int num = ReadBulk((int)Cmd.GetSpectrum);

            if (num != 52 + pixelCount * 4)
                throw new Exception("Unexpected number of bytes " + num.ToString() + " in received spectrum.");
            if (BitConverter.ToUInt16(replyBuffer, 24) != pixelCount)
                throw new Exception("Unexpected PixelCount in received spectrum.");
            int fmt = BitConverter.ToUInt16(replyBuffer, 26);
            if (fmt != 0)
                throw new NotSupportedException("Pixel format " + fmt.ToString() + " not supported.");

            SpectrumData spec = new SpectrumData();
            float[] data = new float[pixelCount];
            spec.Values = data;
            spec.ExposureTime = BitConverter.ToUInt32(replyBuffer, 4) * 1e-6f;
            spec.Averaging = BitConverter.ToInt32(replyBuffer, 8);
            spec.LoadLevel = BitConverter.ToSingle(replyBuffer, 16);
            spec.SensorTemperature = BitConverter.ToSingle(replyBuffer, 20);

            ushort dev = BitConverter.ToUInt16(replyBuffer, 28);
            if ((dev & 0x0008) != 0) // dark spectrum subtracted
                spec.AppliedProcessing |= SpectrumData.ProcessingValues.DarkSpectrum_Subtracted;
            if ((dev & 0x0001) != 0) // failed attempt to maximize AD level
                spec.ExposureSettings |= SpectrumData.ExposureSettingsValues.DetInt_Set;
            if ((dev & 0x0002) != 0) // failed attempt to avoid saturation
                spec.ExposureSettings |= SpectrumData.ExposureSettingsValues.Saturated;
            if ((dev & 0x0004) != 0) // trying to maximize AD level
                spec.ExposureSettings |= SpectrumData.ExposureSettingsValues.DetInt_Optimizing;
            if ((dev & 0x400) != 0) // (temporarily) working in 16-bit ADC range
                spec.ExposureSettings |= SpectrumData.ExposureSettingsValues.ADCOutputMode_Set | SpectrumData.ExposureSettingsValues.ADCOutputMode_16bit;

            dev = BitConverter.ToUInt16(replyBuffer, 30); // spectrum type: appl.proc.steps
            // The spectrum type selects the unit flag. Types 3 to 6 are sensitivity-calibrated
            // with different unit texts, and any other value adds no unit flag.
            switch (dev)
            {
                case 1: spec.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_Counts; break;
                case 2: spec.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_CountsPerMs; break;
                case 3:
                    spec.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration;
                    spec.IntensityUnit = "nW/nm"; //depend on device
                    break;
                case 4:
                    spec.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration;
                    spec.IntensityUnit = "nw/m2/nm"; //depend on device
                    break;
                case 5:
                    spec.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration;
                    spec.IntensityUnit = "W/sr/m2/nm"; //depend on device
                    break;
                case 6:
                    spec.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration;
                    spec.IntensityUnit = "W/sr/nm"; //depend on device
                    break;
            }

            if (BitConverter.ToInt32(replyBuffer, 32) != 0) //flag status
                spec.ExposureSettings |= SpectrumData.ExposureSettingsValues.NotConverged;

            spec.DarkAvg = BitConverter.ToSingle(replyBuffer, 44);
            spec.ReadoutNoise = BitConverter.ToSingle(replyBuffer, 48);

            int ofs = 52;
            int i;
            for (i = 0; i < pixelCount; i++)
            {
                data[i] = BitConverter.ToSingle(replyBuffer, ofs);
                ofs += 4;
            }

            //adcScale: in new device data are normalized to 16 bit range rdgAveraging and subsequent processing steps are calculated relative to 16 bits
            if ((spec.AppliedProcessing & SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration) == SpectrumData.ProcessingValues.IntensityUnit_CountsPerMs)
                for (i = 0; i < pixelCount; i++)
                    data[i] *= 6.5535f;

            uint ds = BitConverter.ToUInt32(replyBuffer, 12); // device time
            // The difference is computed unsigned and then cast to int, so a counter wrap still
            // gives a small offset. For example, ds 4294967290 and tick 6 give -12, which is 12 ms
            // before now.
            spec.TimeStamp = DateTime.Now + TimeSpan.FromMilliseconds((int)(ds - ReadInt((int)Cmd.GetSysTick)));

            // A dark spectrum is stored before dark subtraction, so it keeps its unsubtracted
            // values.
            if (exposureType == ExposureTypes.DarkSpectrum)
            {
                WriteCalibrSpectrum(CalibrSpectra.DarkSpectrum, spec, 0); //write spectrum in RAM, Passcode=0
                exposureType = ExposureTypes.Normal;
            }

            // With SubtractDark on and no stored dark spectrum, every spectrum read throws.
            if (subtractDark)
            {
                if (darkSpectrum != null)
                {
                    if (spec.ExposureTime == darkSpectrum.ExposureTime)
                        for (i = 0; i < pixelCount; i++)
                            spec.Values[i] -= darkSpectrum.Values[i]; // Same exposure times: no problem 
                    else
                    { // Different exposure times: the dark spectrum may have a different offset level than normalized to exposure time from device 
                        // For example, a 0.2 s spectrum with a 0.1 s dark gives f = 2, so twice
                        // the dark values are subtracted.
                        float f = spec.ExposureTime / darkSpectrum.ExposureTime;
                        for (i = 0; i < pixelCount; i++)
                            spec.Values[i] -= darkSpectrum.Values[i] * f;
                    }
                    spec.AppliedProcessing |= SpectrumData.ProcessingValues.DarkSpectrum_Subtracted;
                }
                else
                    throw new Exception("No dark spectrum available.");
            }

            // A reference is stored after dark subtraction and before unit conversion.
            // WriteCalibrSpectrum then brings it to counts per ms.
            if (exposureType == ExposureTypes.ReferenceSpectrum)
            {
                WriteCalibrSpectrum(CalibrSpectra.RefSpectrum, spec, 0);
                exposureType = ExposureTypes.Normal;
            }

            // conversion of intensitity unit - has to be performed before 'adjustOffset' as the transmittance and absorbance calculations of the device relies on the processed spectrum
            float ft;
            switch (intensityUnit)
            {
                case SpectrIntensityUnits.Transmittance:
                case SpectrIntensityUnits.Reflectance:
                case SpectrIntensityUnits.Absorbance:
                case SpectrIntensityUnits.Calibrated:
                case SpectrIntensityUnits.CalibratedPerMs:
                case SpectrIntensityUnits.CalibratedPerS:
                case SpectrIntensityUnits.Calibrated_Energy_Integration:
                case SpectrIntensityUnits.Calibrated_Quanta_Integration:
                    // All host-computed units are multiplied by 0.0001 divided by the exposure
                    // time in seconds, so 0.01 s gives a factor of 0.01.
                    ft = 0.0001f / spec.ExposureTime;
                    for (i = 0; i < pixelCount; i++)
                        spec.Values[i] *= ft;
                    spec.ReadoutNoise *= ft;
                    break;
            }

            switch (intensityUnit)
            {
                case SpectrIntensityUnits.Transmittance: //same as device - but also uncertainties must be considered i.e. in saturated area
                    if (refSpectrum == null)
                        throw new Exception("No reference spectrum available.");
                    // Transmittance is a percentage of the reference, so 50 against 200 gives 25
                    // %.
                    for (i = 0; i < pixelCount; i++)
                        spec.Values[i] = spec.Values[i] * 100f / refSpectrum.Values[i];
                    spec.IntensityUnit = "%";
                    break;
                case SpectrIntensityUnits.Reflectance: //same as device - but also uncertainties must be considered i.e. in saturated area
                    if (refSpectrum == null)
                        throw new Exception("No reference spectrum available.");
                    throw new NotImplementedException();
                case SpectrIntensityUnits.Absorbance: //same as device - but also uncertainties must be considered i.e. in saturated area
                    if (refSpectrum == null)
                        throw new Exception("No reference spectrum available.");
                    // maxAb replaces pixels whose ratio to the reference is zero or negative. With
                    // equal exposure times it is about 4.52.
                    float maxAb = -(float)(Math.Log10(3.0518044e-5f * refSpectrum.ExposureTime / spec.ExposureTime));
                    float[] v = spec.Values;
                    for (i = 0; i < pixelCount; i++)
                    {
                        float x = v[i] / refSpectrum.Values[i];
                        if (x > 0)
                            v[i] = -(float)(Math.Log10(x));
                        else
                            v[i] = maxAb;
                    }
                    spec.IntensityUnit = "AU";
                    break;
            }

            // The unit's numeric value is OR-ed straight into the processing flags.
            spec.AppliedProcessing |= (SpectrumData.ProcessingValues)intensityUnit;

            // Auto exposure aims at a load level of 0.8, so 0.1 s at load 0.4 gives 0.2 s. At load
            // 1 or more the estimate is quartered, so 0.1 s at load 1 gives 0.02 s. The result is
            // clamped to the minimum exposure time and to AutoExposureTime, and it is applied only
            // when the load is outside 0.7 to 0.85.
            if (autoExposure && spec.LoadLevel != 0)
            {
                // try to set exposure time that yields 80 % using trapez-rule
                float exp = spec.ExposureTime / spec.LoadLevel * (0.8f - 0f);
                if (spec.LoadLevel >= 1f) //use experience with the D2600:80% is significantly below the response threshold
                    exp = exp * (1f - 0f) / 4;
                if (exp < minExposureTime)
                    exp = minExposureTime;
                if (exp > autoExposureTime)
                    exp = autoExposureTime;
                if (exp != spec.ExposureTime && (spec.LoadLevel < 0.7f || spec.LoadLevel > 0.85f)) //avoid frequent updates of the exposure time
                    ExposureTime = exp;

                // With an AutoExposureTime of 1 s and an exposure of 0.2 s this gives 5, capped at
                // maxAveraging. Exposure times below 5 ms are counted as 5 ms.
                Averaging = Math.Min((int)(autoExposureTime / Math.Max(ExposureTime, 0.005f) + 0.5f), maxAveraging); //reset averaging to a "useless" value
            }

            // A positive count goes down by one. The next exposure is triggered while any remain,
            // or indefinitely for a negative count.
            if (numSpectraRemaining > 0)
                numSpectraRemaining--;
            if (numSpectraRemaining != 0)
                WriteInt((int)Cmd.StartExposure, 1); // to ensure that no exposure is lost

            return spec;
        }

        public override SpectrumData ReadCalibrSpectrum(CalibrSpectra index)
        {
            if (devType == DeviceType.PridaZo)
            {
                // The offset spectrum cannot be read in this mode.
                if (index == CalibrSpectra.OffsetSpectrum)
                    throw new InvalidOperationException("Not available in NioLink protocol mode.");
                return base.ReadCalibrSpectrum(index);
            }
            //not supported by older devices - storing in RAM
            switch (index)
            {
                // Other types return the in-memory copies, which may be null.
                case CalibrSpectra.DarkSpectrum: return darkSpectrum;
                case CalibrSpectra.RefSpectrum: return refSpectrum;
                default: throw new NotImplementedException();
            }
        }

        public override void WriteCalibrSpectrum(CalibrSpectra index, SpectrumData spd, int passcode)
        {
            if (devType == DeviceType.PridaZo)
            {
                base.WriteCalibrSpectrum(index, spd, passcode);
                return;
            }
            switch (index)
            {
                case CalibrSpectra.DarkSpectrum:
                    // Passing null clears the stored spectrum.
                    if (spd == null)
                        darkSpectrum = null;
                    else
                        darkSpectrum = (SpectrumData)spd.Clone();
                    break;
                case CalibrSpectra.RefSpectrum:
                    if (spd == null)
                        refSpectrum = null;
                    else
                    {
                        refSpectrum = (SpectrumData)spd.Clone();
                        //internally use counts/ms
                        SpectrumData.ProcessingValues sens = refSpectrum.AppliedProcessing & SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration;
                        // References are kept in counts per ms. Counts are scaled by 0.0001
                        // divided by the exposure time and relabelled, and any other unit,
                        // calibrated ones included, is rejected.
                        switch (sens)
                        {
                            case SpectrumData.ProcessingValues.IntensityUnit_CountsPerMs:
                                //nothing to do
                                break;
                            case SpectrumData.ProcessingValues.IntensityUnit_Counts:
                                float f = 0.0001f / refSpectrum.ExposureTime;
                                for (int i = 0; i < pixelCount; i++)
                                    refSpectrum.Values[i] *= f;
                                refSpectrum.ReadoutNoise *= f;
                                refSpectrum.AppliedProcessing &= ~SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration;
                                refSpectrum.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_CountsPerMs;
                                break;
                            default:
                                throw new Exception("Spectrum is not in counts or counts/ms.");
                        }
                    }
                    break;
                default: throw new NotImplementedException();
            }
        }

        public override void RestoreFactoryCalibration(CalibrSpectra index)
        {
            if (devType == DeviceType.PridaZo)
            {
                base.RestoreFactoryCalibration(index);
                return;
            }
            // Factory calibration and user data exist only in the PridaZo path, and other types
            // throw.
            throw new NotImplementedException("Restore Factory Calibration not supported for this device type.");
        }

        public override byte[] ReadUserData()
        {
            if (devType == DeviceType.PridaZo)
                return base.ReadUserData();
            throw new NotImplementedException("User data not implemented for this device type.");
        }

        public override void WriteUserData(byte[] data)
        {
            if (devType == DeviceType.PridaZo)
            {
                base.WriteUserData(data);
                return;
            }
            throw new NotImplementedException("User data not implemented for this device type.");
        }

        public override bool SubtractDark
        {
            get
            {
                return subtractDark;
            }
            set
            {
                if (devType == DeviceType.PridaZo)
                {
                    base.SubtractDark = value;
                    return;
                }
                subtractDark = value;
            }
        }

        public override SpectrIntensityUnits IntensityUnit
        {
            get
            {
                return intensityUnit;
            }
            set
            {
                if (devType == DeviceType.PridaZo)
                {
                    base.IntensityUnit = value;
                    return;
                }
                intensityUnit = value;
                // A read-modify-write of the processing-steps word: both unit bits are cleared,
                // then Calibrated sets both and CountsPerMs sets only normalisation. The field is
                // updated before the device calls, so it changes even if they throw.
                OldProcSteps st = (OldProcSteps)ReadInt(0x1002);
                st &= ~(OldProcSteps.NormalizeExposureTime | OldProcSteps.SensitivityCalibration);
                if (intensityUnit == SpectrIntensityUnits.Calibrated)
                    st |= OldProcSteps.NormalizeExposureTime | OldProcSteps.SensitivityCalibration;
                else if (intensityUnit == SpectrIntensityUnits.CountsPerMs)
                    st |= OldProcSteps.NormalizeExposureTime;
                WriteInt(0x1102, (int)st);
            }
        }

        public override int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer)
        {
            if (devType == DeviceType.PridaZo)
                return base.SendReceiveMessage(sendMessage, replyBuffer);
            // The non-PridaZo exchange is one write and one read. Every reply starts with a
            // four-byte error code, and nonzero codes become exceptions.
            if (usb == null || !usb.IsOpen)
                throw new Exception("Interface is closed.");
            usb.Write(sendMessage, sendMessage.Length);
            int ret = usb.Read(replyBuffer, replyBuffer.Length);
            if (ret == 0)
                throw new CommunicationException("No reply from device.");
            if (ret < 4)
                throw new CommunicationException("Not enough bytes received from device.");
            int error = BitConverter.ToInt32(replyBuffer, 0);
            switch (error)
            {
                case 1: throw new Exception("Unknown command code.");
                case 2: throw new ArgumentException("Invalid parameter sent to device.");
                case 4: throw new InvalidOperationException("This operation is currently not allowed.");
                case 5: throw new NotSupportedException("The device does not support this operation.");
                case 6: throw new ArgumentException("Invalid passcode for this operation.");
                case 7: throw new CommunicationException("A communication error occurred.");
                case 0:
                    // A successful reply to a command whose first byte is 2 or 0xFF and whose
                    // other three bytes are zero closes the interface. The 0x2 command from
                    // DeviceReset takes this form on little-endian machines.
                    if (sendMessage[0] == 2 || sendMessage[0] == 0xFF)
                    {
                        if (sendMessage[1] == 0 && sendMessage[2] == 0 && sendMessage[3] == 0)
                            usb.Close();
                    }
                    break;
                default: throw new Exception("Error code " + error.ToString() + " received from device.");
            }
            return ret;
        }

        /// <summary>
        /// The interface class GUID that FindDevices passes to WinUsbInterface.FindInterfaces.
        /// </summary>
        private static Guid DeviceInterfaceGuid = new Guid("{95A48889-5E9F-4CB7-8BC6-0850288180F1}");
    }
}
