/*
 * Discovers and drives a family of USB array spectrometers over WinUSB bulk pipes, sending a
 * one-byte command opcode followed by little-endian arguments. FindDevices builds one instance per
 * interface path, and the constructor classifies the model by product ID, sets its pixel geometry
 * and opens the device briefly to read the serial number. Open reads the wavelength and
 * nonlinearity coefficients and the status block, then sizes the endpoint buffers that
 * takeSpectrumRaw fills. Exposures run on a background task that enqueues spectra into the shared
 * spdQueue, while GetStatus reports progress and rethrows task errors. All command traffic shares
 * one 512-byte buffer guarded by locking the usb object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceClasses
{
    /// <summary>
    /// Driver built on the base array-spectrometer contract. All device I/O is serialized by
    /// locking on the usb field, which also lets CancelExposure wait for a transfer in progress.
    /// </summary>
    public class OceanUsbSpectrometer : ClassicArraySpectrometer, ICalibrationSpectra
    {
        /// <summary>
        /// Values equal the index of the product ID in devPID, so the constructor can cast the
        /// result of Array.IndexOf directly. A PID not in the list gives -1, which is Unknown.
        /// </summary>
        private enum DeviceType
        {
            Unknown = -1,
            USB2000 = 0,
            USB2000plus = 1,
            USB4000 = 2,
        }

        /// <summary>
        /// Opcodes written as the first byte of every command buffer. Members without an explicit
        /// value take the previous value plus one, so SetIntegrationTime is 2 and SetTriggerMode is
        /// 10.
        /// </summary>
        private enum Cmd
        {
            InitializeDevice = 1,
            SetIntegrationTime,
            SetStrobeEnableStatus,
            SetShutdownMode,
            QueryInformation = 5,
            WriteInformation,
            RequestSpectra = 9,
            SetTriggerMode,
            QueryNumPluginsPresent,
            QueryPluginIdentifiers,
            DetectPlugIns,
            GeneralI2CRead = 96,
            GeneralI2CWrite,
            GeneralSpiIO,
            PSOCRead = 104,
            PSOCWrite,
            WriteRegisterInformation,
            ReadRegisterInformation,
            ReadPCBTemperature,
            ReadIrradianceCalibrationFactors,
            WriteIrradianceCalibrationFactors,
            QueryStatus = 254,
        };

        /// <summary>
        /// Interface class GUID passed to WinUsbInterface.FindInterfaces to enumerate device paths.
        /// </summary>
        private static Guid DeviceInterfaceGuid = Guid.Parse("{DBBAD306-1786-4f2e-A8AB-340D45F0653F}");

        private OceanUsbInterface usb;
        private DeviceType devType = DeviceType.Unknown;

        // Endpoint pipe numbers
        private const byte
            inPipe2 = 0x82,
            inPipe6 = 0x86;

        /// <summary>
        /// Product IDs listed in DeviceType order; reordering them would change which model a
        /// device is classified as.
        /// </summary>
        private int[] devPID = new int[] { 0x1002, 0x101e, 0x1022 };

        private string deviceName, manufacturer, serialNumber;
        private float lastTemperature;
        /// <summary>
        /// Total raw values per readout, including the non-spectrum pixels; sizes rawspecbuffer in
        /// Open.
        /// </summary>
        private int numDataValues;
        private int firstOffsetPixel;
        private int numOffsetPixels;
        private int firstDarkPixel;
        private int numDarkPixels;

        /// <summary>
        /// Nonlinearity coefficients read in Open; their count is the value in information slot 14
        /// plus one.
        /// </summary>
        private float[] nonlinCoeff;

        private int packetsPerSpectrum; // Number of packets read per scan.
        private bool usbHighSpeed; // USB high speed

        /// <summary>
        /// Set by the exposure task when a spectrum fails, then thrown once and cleared by the next
        /// GetStatus call.
        /// </summary>
        private Exception exposureTaskException;
        /// <summary>
        /// Token source of the running exposure task. The task clears it on exit only if it still
        /// holds that task's source, so a newer task's source is kept.
        /// </summary>
        private CancellationTokenSource cts;

        private int triggerMode;

        // Spectrum buffers
        private byte[] specBufferEP6; // endpoint 6 (only for USB2000+ and HR4000)
        /// <summary>
        /// Bytes read from endpoint 6 per spectrum. It is 0 except for the high-speed USB4000
        /// layout, and a value of 0 skips the EP6 read.
        /// </summary>
        private int numBytesEP6 = 0;
        private byte[] specBufferEP2; // endpoint 2 
        /// <summary>
        /// Bytes read from endpoint 2 per spectrum, set in Open from packetsPerSpectrum and the
        /// packet size.
        /// </summary>
        private int numBytesEP2 = 0;

        public string DebugString;

        /// <summary>
        /// Keeps only the instances whose USB interface reports available. Each candidate's
        /// constructor opens the device briefly to read its serial number.
        /// </summary>
        public static OceanUsbSpectrometer[] FindDevices()
        {
            List<OceanUsbSpectrometer> res = new List<OceanUsbSpectrometer>();
            var paths = WinUsbInterface.FindInterfaces(DeviceInterfaceGuid);
            foreach (string devicePath in paths)
            {
                var device = new OceanUsbSpectrometer(devicePath);
                if (device.IsAvailable)
                { res.Add(device); }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Classifies the device and reads fixed identity data without leaving it open. Example:
        /// PID 0x101e is index 1 in devPID, giving USB2000plus with 2048 raw values, of which 2028
        /// are spectrum pixels starting at raw index 20.
        /// </summary>
        public OceanUsbSpectrometer(string devicePath)
        {
            usb = new OceanUsbInterface(devicePath);
            IsAvailable = usb.IsAvailable;
            manufacturer = "Ocean Optics";
            deviceName = usb.Product;
            maxAveraging = 0xffff;
            devType = (DeviceType)Array.IndexOf(devPID, usb.PID);

            switch (devType)
            {
                case DeviceType.USB2000:
                    numDataValues = 2048;
                    pixelCount = 2048;
                    minExposureTime = 0.003f; // 3 ms
                    maxExposureTime = 30; // 30 seconds
                    // Only the USB2000 overrides the interface's in and out pipes; the other types
                    // keep the pipes the interface was created with.
                    usb.InPipe = 0x87;
                    usb.OutPipe = 0x02;
                    break;
                case DeviceType.USB2000plus:
                    numDataValues = 2048;
                    firstDarkPixel = 0;
                    numDarkPixels = 18;
                    firstSpectrumPixel = 20;
                    pixelCount = 2028;
                    minExposureTime = 0.001f; // 1 ms
                    maxExposureTime = 65.535f; // 65.535 seconds
                    break;
                case DeviceType.USB4000:
                    numDataValues = 3840;
                    firstDarkPixel = 5;
                    numDarkPixels = 13;
                    firstSpectrumPixel = 21;
                    pixelCount = 3648;
                    minExposureTime = 0.0038f; // 3.8 ms
                    maxExposureTime = 10f; //10 seconds
                    break;
            }

            if (IsAvailable)
            {
                // Removes the leading vendor prefix (13 characters, trailing space included) so
                // DeviceName holds only the model.
                if (deviceName.StartsWith("Ocean Optics "))
                {
                    deviceName = deviceName.Substring(13);
                }
                // The text after the first space of the manufacturer descriptor, including that
                // space, is parsed as the software version. Without a space, the version is left
                // unset.
                int i = usb.Manufacturer.IndexOf(' ');
                if (i >= 0)
                {
                    softwareVersion = new Version(usb.Manufacturer.Substring(i));
                }

                // Opened only for the serial-number query (slot 0). The finally block releases the
                // handle even if the read throws.
                usb.Open();
                try
                {
                    serialNumber = ReadString(Cmd.QueryInformation, 0);
                }
                finally
                {
                    usb.Close();
                }
            }
        }

        public bool IsAvailable { get; }

        /// <summary>
        /// Opens and initializes the device, loads calibration and status, and sizes the transfer
        /// buffers. On any failure the device is closed again and the exception is rethrown.
        /// </summary>
        public override void Open()
        {
            lock (usb)
            {
                usb.Open();
            }
            try
            {
                Write(Cmd.InitializeDevice);

                // Slots 1 to 4 hold the wavelength polynomial coefficients as invariant-culture
                // decimal strings.
                float[] coeff = new float[4];
                for (int i = 0; i < 4; i++)
                {
                    string str = ReadString(Cmd.QueryInformation, (byte)(i + 1));
                    coeff[i] = float.Parse(str, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                wavelengths = new float[pixelCount];
                for (int i = 0; i < pixelCount; i++)
                {
                    // The polynomial is evaluated in Horner form at the raw pixel index, not the
                    // spectrum index. Example: with firstSpectrumPixel 20, spectrum pixel 0 uses s
                    // = 20, giving c0 + c1*20 + c2*400 + c3*8000.
                    int s = i + firstSpectrumPixel;
                    wavelengths[i] = coeff[0] + (coeff[1] + (coeff[2] + coeff[3] * s) * s) * s;
                }

                // Slot 14 holds the polynomial order, and the coefficients start at slot 6. So
                // order 7 gives n = 8 and reads slots 6 through 13.
                int n = int.Parse(ReadString(Cmd.QueryInformation, 14)) + 1;
                nonlinCoeff = new float[n];
                for (int i = 0; i < n; i++)
                {
                    nonlinCoeff[i] = float.Parse(ReadString(Cmd.QueryInformation, (byte)(i + 6)), System.Globalization.NumberFormatInfo.InvariantInfo);
                }

                // Slots 15 and 16 are read and their values discarded.
                ReadString(Cmd.QueryInformation, 15);
                ReadString(Cmd.QueryInformation, 16);

                // Read the spectrometer/pixel status
                Write(Cmd.DetectPlugIns);
                Thread.Sleep(200);

                // The status layout differs by type. The USB2000 stores a 16-bit high-byte-first
                // time in milliseconds at bytes 2-3; for example 0x00,0x64 gives 100 ms, or 0.1 s.
                // The other types use a 32-bit microsecond value at bytes 2-5, decoded with
                // BitConverter.
                var stats = ReadBytes(Cmd.QueryStatus);
                if (devType == DeviceType.USB2000)
                {
                    exposureTime = ((stats[2] * 256) + stats[3]) * 0.001f;
                    lampEnable = (stats[4] != 0); // enable light source
                    triggerMode = stats[5];
                    packetsPerSpectrum = 64;
                    usbHighSpeed = false;
                    saturationLevel = 4095;
                }
                else
                {
                    exposureTime = BitConverter.ToUInt32(stats, 2) * 0.000001f;
                    lampEnable = (stats[6] != 0); // enable light source
                    triggerMode = stats[7];
                    packetsPerSpectrum = stats[9];
                    // A value of 128 in byte 14 marks high-speed USB, which selects 512-byte
                    // packets below instead of 64-byte ones.
                    usbHighSpeed = (stats[14] == 128);
                    byte[] buffer = ReadBytes(Cmd.QueryInformation, 17);
                    // The saturation level is stored low byte first in bytes 6-7 of information
                    // slot 17; for example 0xFF,0x0F gives 4095.
                    saturationLevel = (buffer[6] + 256 * buffer[7]);

                    ReadBytes(Cmd.ReadRegisterInformation, 0);
                    ReadBytes(Cmd.ReadRegisterInformation, 4);
                }
                // Marks the device time as in sync, so updateExposureTimeInDevice writes only
                // after a later change.
                exposureTimeInDevice = exposureTime;

                // method of reading the spectra for OOI devices
                if (devType == DeviceType.USB4000 && usbHighSpeed)
                {
                    // read from highspeed endpoints 
                    numBytesEP6 = 2048;
                    numBytesEP2 = (packetsPerSpectrum - 4) * 512;

                }
                else if (usbHighSpeed)
                {
                    // read from only highspeed endpoints
                    numBytesEP6 = 0;
                    numBytesEP2 = packetsPerSpectrum * 512;
                }
                else
                {
                    // read from only lowspeed endpoints
                    numBytesEP6 = 0;
                    // For the USB2000, 64 packets of 64 bytes give 4096 bytes, or 2048 values.
                    numBytesEP2 = packetsPerSpectrum * 64;
                }

                specBufferEP6 = new byte[numBytesEP6];
                specBufferEP2 = new byte[numBytesEP2];
                rawspecbuffer = new int[numDataValues];
                // The property is read only for its side effect of refreshing lastTemperature.
                _ = ActualTemperature;
                // turn on the light
                LampEnable = true;
                lock (spdQueue)
                {
                    spdQueue.Clear();
                }
                // Resets the remaining count. Because the exposure time was just synced, no
                // integration-time write follows.
                CancelExposure();
            }
            catch
            {
                // Closes under the lock before rethrowing, so a failed Open leaves the interface
                // closed.
                lock (usb)
                {
                    usb.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Any cancellation error is swallowed so that the USB handle is still closed.
        /// </summary>
        public override void Close()
        {
            try
            {
                CancelExposure();
            }
            catch (Exception)
            {
            }
            lock (usb)
            {
                usb.Close();
            }

        }

        public override bool IsOpen => usb.IsOpen;

        public override string DevicePath => usb.DevicePath;

        public override string DeviceName => deviceName;

        public override string Manufacturer => manufacturer;

        public override string SerialNumber => serialNumber;

        public override string ToString()
        {
            return deviceName + " (s/n: " + serialNumber + ")";
        }
        /// <summary>
        /// The USB2000 branch returns -300 without a read. The other types try the lock without
        /// waiting: if a transfer holds it, the cached value is returned, so the getter never
        /// blocks on a spectrum read. Example: bytes 1-2 of 0x00,0x19 give 6400 * 0.003906, about
        /// 25.0.
        /// </summary>
        public override float ActualTemperature
        {
            get
            {
                if (devType == DeviceType.USB2000)
                {
                    return -300f;
                }
                if (Monitor.TryEnter(usb, 0))
                {
                    try
                    {
                        // Update temperature:
                        byte[] buffer = ReadBytes(Cmd.ReadPCBTemperature);
                        lastTemperature = 0.003906f * (buffer[1] + 256 * buffer[2]);
                    }
                    finally { Monitor.Exit(usb); }
                }
                return lastTemperature;
            }
        }

        public string AdditionalInformation
        {
            get
            {
                // Slots 15 and 16 are read and discarded before slot 5 is reported.
                ReadString(Cmd.QueryInformation, 15);
                ReadString(Cmd.QueryInformation, 16);
                return "Stray light constant: " + ReadString(Cmd.QueryInformation, 5) + Environment.NewLine +
                    "...";
            }
        }

        /// <summary>
        /// Writes the exposure time only when it differs from the last value sent. The USB2000
        /// takes 16-bit milliseconds and the others 32-bit microseconds, so 0.25 s becomes 250 or
        /// 250000; the USB2000's 30 s maximum (30000) fits in a ushort. The next spectrum is then
        /// flagged to be skipped.
        /// </summary>
        protected override void updateExposureTimeInDevice()
        {
            if (exposureTime != exposureTimeInDevice)
            {
                if (devType == DeviceType.USB2000)
                {
                    Write(Cmd.SetIntegrationTime, (ushort)(exposureTime * 1000));
                }
                else
                {
                    Write(Cmd.SetIntegrationTime, (uint)(exposureTime * 1000000));
                }
                exposureTimeInDevice = exposureTime;
                skipNextSpectrum = true;
            }
        }

        // ------------------------------------------------------
        //   High-level spectrum exposure
        // ------------------------------------------------------
        private void SetExposureType(ExposureTypes newType)
        {
            ExposureType = newType;
        }

        /// <summary>
        /// Stops any running task first so that only one task feeds spdQueue. Setting Normal makes
        /// the strobe follow lampEnable.
        /// </summary>
        public override void StartExposure(int NumSpectra)
        {
            CancelExposure();
            ExposureType = ExposureTypes.Normal;
            startExposureContinued(NumSpectra);
        }

        /// <summary>
        /// Switches the strobe off through the ExposureType setter, then starts a single exposure
        /// only if the device is idle; otherwise the running task continues under the new type.
        /// </summary>
        public virtual void TakeDarkSpectrum()
        {
            this.ExposureType = ExposureTypes.DarkSpectrum;
            if (GetStatus(out int _) == SpectrStatus.Idle)
            {
                this.startExposureContinued(1);
            }
        }

        public virtual void TakeReferenceSpectrum()
        {
            this.ExposureType = ExposureTypes.ReferenceSpectrum;
            if (GetStatus(out int _) == SpectrStatus.Idle)
            {
                this.startExposureContinued(1);
            }
        }

        /// <summary>
        /// Runs the acquisition loop on a pool thread. numSpectraRemaining counts down from
        /// NumSpectra, and -1 means continuous, in which case the queue is cleared before each
        /// enqueue so only the latest spectrum remains. The loop ends when the count reaches 0,
        /// when takeSpectrum returns null, or on an exception, which is stored for GetStatus.
        /// </summary>
        private void startExposureContinued(int NumSpectra)
        {
            lock (spdQueue)
            {
                spdQueue.Clear();
                numSpectraRemaining = NumSpectra;
            }
            // The task keeps its own reference so it can compare it with cts when it exits, while
            // CancelExposure reads cts to cancel it.
            CancellationTokenSource source = cts = new CancellationTokenSource();
            Task.Run(() =>
            {
                while (numSpectraRemaining != 0)
                {
                    try
                    {
                        SpectrumData spd = takeSpectrum(source.Token);
                        if (spd == null)
                        {
                            break;
                        }
                        lock (spdQueue)
                        {
                            if (numSpectraRemaining == -1) { spdQueue.Clear(); }
                            spdQueue.Enqueue(spd);
                            if (numSpectraRemaining > 0) { numSpectraRemaining--; }
                        }
                        // Applies any pending exposure time change between spectra, while no
                        // transfer is running.
                        updateExposureTimeInDevice();
                    }
                    catch (Exception e)
                    {
                        exposureTaskException = e;
                        numSpectraRemaining = 0;
                    }
                }
                // Clears cts only if it still refers to this task's source.
                Interlocked.CompareExchange(ref cts, null, source);
            });
        }

        /// <summary>
        /// Cached strobe state. Open loads it from the status block, and the ExposureType setter
        /// reads it.
        /// </summary>
        bool lampEnable;
        protected override ExposureTypes ExposureType
        {
            get => exposureType;
            set
            {
                // While the lamp is enabled, the strobe is switched off for dark spectra and on
                // for the other types. Switching to dark also waits and flags the next spectrum to
                // be skipped.
                if (lampEnable)
                {
                    Write(Cmd.SetStrobeEnableStatus, (ushort)((value != ExposureTypes.DarkSpectrum) ? 1 : 0));
                    if (lampEnable && (value == ExposureTypes.DarkSpectrum))
                    {
                        Thread.Sleep(300); // delay to allow for strobe to turn off (300ms for USB2000, unknown for others)
                        skipNextSpectrum = true;
                    }
                }
                exposureType = value;
            }
        }

        /// <summary>
        /// Holds the usb lock for the request and every read, so that no other command can
        /// interleave. EP6 is read first when used, then EP2, then one sync byte that must match a
        /// fixed value. A short read, or -1 from a failed read, throws CommunicationException.
        /// </summary>
        protected override void takeSpectrumRaw()
        {
            // The "Getting Spectra" section of the protocol says:
            // "The data from the spectrometer is returned on endpoint(s) 6 (high speed only) and 2, depending on the specific spectrometer. The number of bytes read from each endpoint depends on the bulk transfer size configured by Set Buffering (2, 3) and the number of packets indicated by the number of spectra packets register."

            lock (usb)
            {
                // Tell the spectrometer to sample:
                buffer[0] = (byte)Cmd.RequestSpectra;
                usb.Write(this.buffer, 1);
                // Read data from both endpoints:
                if (numBytesEP6 > 0)
                {
                    if (usb.TryRead(specBufferEP6, numBytesEP6, inPipe6) != numBytesEP6)
                        throw new CommunicationException("Read spectrum failed (EP6).");
                }
                if (usb.TryRead(specBufferEP2, numBytesEP2, inPipe2) != numBytesEP2)
                    throw new CommunicationException("Read spectrum failed (EP2).");

                // read the sync packet
                if (usb.TryRead(specBufferSyncPacket, 1, inPipe2) != 1)
                    throw new CommunicationException("Read spectrum failed (Sync Packet).");
                if (specBufferSyncPacket[0] != 0x69)
                    throw new CommunicationException("Read spectrum failed (Sync Packet value).");
            }

            // Convert data to rawspecbuffer format for calling class
            int i = 0;
            // The USB2000 splits each 128-byte block into 64 low bytes followed by 64 high bytes,
            // so bytes p0+5 and p0+69 form one value. 4096 bytes make 32 blocks, or 2048 values.
            if (devType == DeviceType.USB2000)
            {
                for (int p0 = 0; p0 < numBytesEP2; p0 += 128)
                { for (int p = 0; p < 64; p++) { rawspecbuffer[i++] = specBufferEP2[p0 + p] + 256 * specBufferEP2[p0 + p + 64]; } }
            }
            else
            {
                // The other types send 16-bit pairs, low byte first. EP6 values fill rawspecbuffer
                // first and EP2 values follow. C# evaluates the left operand first, so the first
                // j++ reads the low byte.
                int j = 0;
                while (j < numBytesEP6)
                {
                    rawspecbuffer[i++] = specBufferEP6[j++] + 256 * specBufferEP6[j++];
                }
                j = 0;
                while (j < numBytesEP2)
                {
                    rawspecbuffer[i++] = specBufferEP2[j++] + 256 * specBufferEP2[j++];
                }
            }
        }

        /// <summary>
        /// Signals the token, then takes and releases the usb lock so that any transfer in progress
        /// finishes before the method returns. Setting the count to 0 ends the loop, and a pending
        /// exposure time is then written.
        /// </summary>
        public override void CancelExposure()
        {
            CancellationTokenSource source = cts;
            if (source != null)
            {
                source.Cancel();
                lock (usb)
                {
                    // wait until consumer initiates a new exposure
                }
            }
            numSpectraRemaining = 0;

            updateExposureTimeInDevice();

        }

        /// <summary>
        /// A stored task exception is thrown once and cleared. The status is Idle when
        /// numSpectraRemaining is 0, and AvailableSpectra is the queue length read under the same
        /// lock.
        /// </summary>
        public override SpectrStatus GetStatus(out int AvailableSpectra)
        {
            if (exposureTaskException != null)
            {
                Exception ex = exposureTaskException;
                exposureTaskException = null;
                throw ex;
            }
            if (!IsOpen)
            {
                AvailableSpectra = 0;
                return SpectrStatus.NotConnected;
            }
            lock (spdQueue)
            {
                AvailableSpectra = spdQueue.Count;
                return numSpectraRemaining == 0 ? SpectrStatus.Idle : SpectrStatus.TakingSpectrum;
            }
        }

        private int TriggerMode
        {
            get => triggerMode;
            set
            {
                Write(Cmd.SetTriggerMode, (ushort)value);
                triggerMode = value;
            }
        }

        public bool LampEnable 
        { 
            get => lampEnable; 
            set 
            { 
                // Writes the strobe command on every set, then caches the state used by the
                // ExposureType setter.
                Write(Cmd.SetStrobeEnableStatus, value ? (ushort)1 : (ushort)0); 
                lampEnable = value; 
            }
        }

        // ------------------------------------------------------
        //   High-level commands
        // ------------------------------------------------------
        private byte[] buffer = new byte[512];
        /// <summary>
        /// One-byte buffer for the sync read, separate from the shared command buffer.
        /// </summary>
        private byte[] specBufferSyncPacket = new byte[1];

        private void Write(Cmd cmd)
        {
            lock (usb)
            {
                buffer[0] = (byte)cmd;
                sendReceiveCommand(1, false);
            }
        }
        /// <summary>
        /// The argument is sent low byte first in bytes 1-4 by toBuffer; for example 250000 gives
        /// 0x90,0xD0,0x03,0x00.
        /// </summary>
        private void Write(Cmd cmd, UInt32 val)
        {
            lock (usb)
            {
                buffer[0] = (byte)cmd;
                toBuffer(val, 1);
                sendReceiveCommand(5, false);
            }
        }
        /// <summary>
        /// 16-bit argument sent low byte first; for example 1 gives 0x01,0x00.
        /// </summary>
        private void Write(Cmd cmd, UInt16 val)
        {
            lock (usb)
            {
                buffer[0] = (byte)cmd;
                buffer[1] = (byte)(val);
                buffer[2] = (byte)(val >> 8);
                sendReceiveCommand(3, false);
            }
        }
        /// <summary>
        /// Returns a copy of the reply so the caller's data survives when the next command reuses
        /// the shared buffer.
        /// </summary>
        private byte[] ReadBytes(Cmd cmd)
        {
            lock (usb)
            {
                buffer[0] = (byte)cmd;
                int count = sendReceiveCommand(1, true);
                byte[] res = new byte[count];
                Array.Copy(buffer, res, count);
                return res;
            }
        }
        private byte[] ReadBytes(Cmd cmd, byte index)
        {
            lock (usb)
            {
                buffer[0] = (byte)cmd;
                // toBuffer writes four bytes, but only the opcode and the low index byte are sent.
                toBuffer(index, 1);
                int count = sendReceiveCommand(2, true);
                byte[] res = new byte[count];
                Array.Copy(buffer, res, count);
                return res;
            }
        }
        /// <summary>
        /// Reply bytes from offset 2 up to the first zero, or to the end of the reply, are decoded
        /// as ASCII. Example: a 17-byte reply with text in bytes 2-9 and a zero at byte 10 yields 8
        /// characters.
        /// </summary>
        private string ReadString(Cmd cmd, byte index)
        {
            lock (usb)
            {
                buffer[0] = (byte)cmd;
                toBuffer(index, 1);
                int count = sendReceiveCommand(2, true);
                int n = 2;
                while (n < count)
                {
                    if (buffer[n] == 0) { break; }
                    n++;
                }
                return Encoding.ASCII.GetString(buffer, 2, n - 2);
            }
        }
        /// <summary>
        /// Sends the opcode, the index and up to 15 characters padded with zeros, 17 bytes in all.
        /// Longer strings are truncated, and each character is cast directly to a byte.
        /// </summary>
        private void WriteString(Cmd cmd, byte index, string value)
        {
            lock (usb)
            {
                buffer[0] = (byte)cmd;
                toBuffer(index, 1);
                for (int i = 0; i < 15; i++)
                {
                    if (i >= value.Length)
                        buffer[i + 2] = 0;
                    else
                        buffer[i + 2] = (byte)value[i];
                }
                sendReceiveCommand(17, false);
            }
            Thread.Sleep(100); // experimental: delay 100 ms after writing a string to the device
        }
        /// <summary>
        /// Writes four bytes low byte first, so position + 3 must lie inside the 512-byte buffer.
        /// </summary>
        private void toBuffer(uint val, int position)
        {
            buffer[position++] = (byte)(val);
            buffer[position++] = (byte)(val >> 8);
            buffer[position++] = (byte)(val >> 16);
            buffer[position] = (byte)(val >> 24);
        }

        /// <param name="writeCount">number of bytes to write before reading result</param>
        /// <param name="readReply">flag for whether the command requires a read</param>
        /// <returns>number of bytes read into buffer, or 0 if not</returns>
        private int sendReceiveCommand(int writeCount, bool readReply)
        {
            int count;
            lock (usb)
            {
                usb.Write(buffer, writeCount);

                if (readReply)
                {
                    // The reply overwrites the command bytes in the shared buffer, up to its full
                    // 512 bytes.
                    count = usb.Read(buffer, 512);
                }
                else
                {
                    count = 0;
                }
            }
            return count;
        }


    }

    /// <summary>
    /// Extends the WinUSB wrapper with reads from an explicit pipe and settable default pipes.
    /// </summary>
    class OceanUsbInterface : WinUsbInterface
    {
        public OceanUsbInterface(string devicePath) : base(devicePath) { }

        /// <returns>number of bytes read</returns>
        public virtual int TryRead(byte[] buffer, int count, byte pipe)
        {
            uint bytesreceived;
            // Returns -1 on a failed read instead of throwing, so callers compare the result with
            // the count they asked for.
            if (!WinUsb_ReadPipe(winUsbHandle, pipe, buffer, (uint)count, out bytesreceived, IntPtr.Zero))
            {
                return -1;
            }
            return (int)bytesreceived;
        }
        
        /// <summary>
        /// Gives access to the base class's default pipe fields so the spectrometer can set them
        /// per model.
        /// </summary>
        public byte InPipe { get => inPipe; set => inPipe = value; }
        public byte OutPipe { get => outPipe; set => outPipe = value; }
    }
}
