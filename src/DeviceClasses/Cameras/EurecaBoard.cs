/*
 * Drives a line-scan spectrometer board found through an FTDI USB adapter, using a native vendor
 * library that is loaded at run time. FindDevices enumerates matching adapters and builds one
 * instance per board. The constructor binds every native entry point to a delegate field. Open
 * must run before acquisition, because it reads the sensor's exposure and frame limits, programs
 * the default registers and sets the pixel count that later methods rely on. Acquisition is
 * polled: StartExposure programs the timing, GetStatus drains camera replies until a frame matches
 * the programmed exposure, and GetSpectrumData reads it and re-arms for the next spectrum in the
 * series.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceClasses
{
    /// <summary>
    /// Camera index 0 is passed to every native call, so each instance addresses the first camera
    /// slot of the loaded library.
    /// </summary>
    public class EurecaBoard : Spectrometer
    {
        #region Constructor/destructor

        //Create a class that communicates with an EurecaBoard spectrometer
        public static EurecaBoard[] FindDevices()
        {
            var devices = new List<EurecaBoard>();
            // Only adapters whose description has the board's prefix and ends in " B" are taken,
            // so each board is counted once even if its adapter lists more than one interface.
            foreach (var deviceInfo in FtdiDllInterface.GetDeviceList())
                if (deviceInfo.Description.StartsWith("e9u_LSMD-") &&
                    deviceInfo.Description.EndsWith(" B"))
                {
                    // A board whose constructor throws, for example because the library or COM
                    // port lookup fails, is skipped so that the remaining boards are still
                    // returned.
                    try
                    {
                        devices.Add(new EurecaBoard(deviceInfo.SerialNumber, deviceInfo.Description));
                    }
                    catch (Exception) { }
                }
            return devices.ToArray();
        }

        /// <summary>
        /// The constructor leaves the device closed: status is NotConnected until Open succeeds.
        /// </summary>
        public EurecaBoard(string SerialNo, string Description)
        {
            averaging = 1;
            maxAveraging = 1;
            status = SpectrStatus.NotConnected;

            ftdi = new FtdiDllInterface(SerialNo);
            // TrimEnd strips any run of trailing spaces, 'A' and 'B' characters, so "e9u_LSMD-X B"
            // becomes "e9u_LSMD-X"; a name whose real last letter is A or B loses it too.
            deviceName = Description.TrimEnd(' ', 'A', 'B');
            manufacturer = "Eureca Messtechnik";
            serialNumber = SerialNo.TrimEnd(' ', 'A', 'B');

            // The FTDI handle is held only long enough to ask for the COM port number and is then
            // released, so the native library can open the same port by name in Open.
            ftdi.Open();
            devicePath = "COM" + ftdi.GetCOMPortNumber();
            ftdi.Close();

            minExposureTime = 0.01F;
            // 2147 s is 2.147e9 µs, which stays below int.MaxValue, so the microsecond value built
            // in e9u_LSMD_set_times also survives the int casts used when GetStatus compares
            // timestamps.
            maxExposureTime = 2147F;
            maxAveraging = 1;

            //Load e9u_LSMD library
            IntPtr library_handle = LoadLibrary(Path.GetDirectoryName(GetType().Assembly.Location) +
                                                (IntPtr.Size == 8 ? "\\libe9u_LSMD_x64.dll" : "\\libe9u_LSMD_x32.dll"));
            // The library file is chosen by pointer size, so a 64-bit process loads the x64 build
            // and a 32-bit process the x32 build, both from the assembly's own folder.
            if (library_handle == IntPtr.Zero) throw new Exception("Cannot load e9u_LSMD library.");

            IntPtr procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_begin");
            // Each export is looked up by name and wrapped in a typed StdCall delegate; the
            // remaining blocks repeat this pattern for every function the class calls.
            e9u_LSMD_begin = (te9u_LSMD_begin)Marshal.GetDelegateForFunctionPointer(procedure_handle, typeof(te9u_LSMD_begin));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_end");
            e9u_LSMD_end = (te9u_LSMD_end)Marshal.GetDelegateForFunctionPointer(procedure_handle, typeof(te9u_LSMD_end));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_board_info");
            e9u_LSMD_board_info =
                (te9u_LSMD_board_info)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_board_info));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_minimum_exposure");
            e9u_LSMD_minimum_exposure =
                (te9u_LSMD_minimum_exposure)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_minimum_exposure));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_step_exposure");
            e9u_LSMD_step_exposure =
                (te9u_LSMD_step_exposure)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_step_exposure));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_minimum_frame");
            e9u_LSMD_minimum_frame =
                (te9u_LSMD_minimum_frame)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_minimum_frame));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_step_frame");
            e9u_LSMD_step_frame =
                (te9u_LSMD_step_frame)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_step_frame));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_set_reg");
            e9u_LSMD_set_reg =
                (te9u_LSMD_set_reg)Marshal.GetDelegateForFunctionPointer(procedure_handle, typeof(te9u_LSMD_set_reg));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_update_regs");
            e9u_LSMD_update_regs =
                (te9u_LSMD_update_regs)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_update_regs));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_read_camera");
            e9u_LSMD_read_camera =
                (te9u_LSMD_read_camera)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_read_camera));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_check_new_frames");
            e9u_LSMD_check_new_frames =
                (te9u_LSMD_check_new_frames)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_check_new_frames));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_diff32");
            e9u_LSMD_diff32 =
                (te9u_LSMD_diff32)Marshal.GetDelegateForFunctionPointer(procedure_handle, typeof(te9u_LSMD_diff32));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_update_memory");
            e9u_LSMD_update_memory =
                (te9u_LSMD_update_memory)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_update_memory));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_get_reg16");
            e9u_LSMD_get_reg16 =
                (te9u_LSMD_get_reg16)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_get_reg16));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_get_reg32");
            e9u_LSMD_get_reg32 =
                (te9u_LSMD_get_reg32)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_get_reg32));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_get_pixel_value");
            e9u_LSMD_get_pixel_value =
                (te9u_LSMD_get_pixel_value)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_get_pixel_value));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_get_dark_value");
            e9u_LSMD_get_dark_value =
                (te9u_LSMD_get_dark_value)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_get_dark_value));

            procedure_handle = GetProcAddress(library_handle, "e9u_LSMD_get_status_flag");
            e9u_LSMD_get_status_flag =
                (te9u_LSMD_get_status_flag)Marshal.GetDelegateForFunctionPointer(procedure_handle,
                    typeof(te9u_LSMD_get_status_flag));
        }

        #region e9u_LSMD interface functions
        /// <summary>
        /// Win32 loader functions used to load the vendor library by path and resolve its exports.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);
        #endregion

        #endregion

        private FtdiDllInterface ftdi;

        /// <summary>
        /// Sensor timing limits in microseconds, read in Open; e9u_LSMD_set_times divides by the
        /// step values, so they must be filled before any exposure starts.
        /// </summary>
        private uint minExposureTime_us;
        private uint stepExposureTime_us;
        private uint minFrameTime_us;
        private uint stepFrameTime_us;

        #region Day to day operation

        //Open/close communications with spectrometer
        private bool isOpen;

        /// <summary>
        /// Starts the session, reads the timing limits, programs default channel and global
        /// registers, and leaves the device Idle with a 0.01 s exposure.
        /// </summary>
        public override void Open()
        {
            try
            {
                const uint e9u_LSMD_NO_ERROR = 0;
                // The device path is prefixed with the Win32 device namespace, giving a name of
                // the form \\.\COMn that the native library opens.
                int error = e9u_LSMD_begin(0, e9u_LSMD_UART_DIRPREFIX + devicePath);
                if (error != e9u_LSMD_NO_ERROR) throw new Exception("Did not find e9u_LSMD camera (code:" + error + ").");
                // isOpen is set as soon as the session begins, so a later failure in this block
                // goes through the catch, which ends the session and clears it again.
                isOpen = true;

                int errors = 0;
                minExposureTime_us = e9u_LSMD_minimum_exposure(0);
                stepExposureTime_us = e9u_LSMD_step_exposure(0);
                // The minimum is converted to seconds for the public range check; for example, 10
                // µs becomes 0.00001 s.
                minExposureTime = minExposureTime_us * 1e-6F;

                minFrameTime_us = e9u_LSMD_minimum_frame(0);
                stepFrameTime_us = e9u_LSMD_step_frame(0);

                // The pixel count comes from the CH0 pixel register and sizes both the wavelength
                // array and every spectrum read later.
                pixelCount = e9u_LSMD_get_reg16(0, e9u_LSMD_CH0_PIXEL, 1, e9u_LSMD_RX);
                int us_dark_pre = e9u_LSMD_get_reg16(0, e9u_LSMD_CH0_DARK_PRE, 1, e9u_LSMD_RX);

                uint frameTime_us = e9u_LSMD_minimum_frame(0);
                uint exposureTime_us = e9u_LSMD_minimum_exposure(0);
                uint triggerDelay_us = 0;
                uint ch0Control = e9u_LSMD_C0C_DEFAULT;
                uint globalControl = e9u_LSMD_GC_DEFAULT;

                // The return codes are ORed rather than joined with ||, so every register write
                // runs and any non-zero code from any of them makes the whole expression non-zero.
                if ((
                    errors | e9u_LSMD_set_reg(0, e9u_LSMD_CH0_FRAME_TIME, frameTime_us) | //CH0 frame time
                    e9u_LSMD_set_reg(0, e9u_LSMD_CH0_EXP_TIME, exposureTime_us) | //CH0 exposure time
                    e9u_LSMD_set_reg(0, e9u_LSMD_CH0_TRIG_DELAY, triggerDelay_us) | //CH0 trigger delay
                    e9u_LSMD_set_reg(0, e9u_LSMD_CH0_CONTROL, ch0Control) | //CH0 control
                    e9u_LSMD_set_reg(0, e9u_LSMD_GLOBAL_CONTROL, globalControl) | //global control
                    e9u_LSMD_update_regs(0)) != 0)
                    throw new Exception("Error setting e9u_LSMD parameters.");

                //Define wavelengths as pixel numbers
                wavelengths = new float[PixelCount];
                // No calibration is applied: each wavelength is its pixel index, so pixel 0 maps
                // to 0 and pixel 2047 to 2047.
                for (int i = 0; i < pixelCount; i++) wavelengths[i] = i;
                exposureTime = 0.01F;

                // Leaves the object Idle with no spectra requested.
                CancelExposure();
            }
            catch
            {
                // On any failure the native session is ended and the exception is rethrown to the
                // caller.
                e9u_LSMD_end(0);
                isOpen = false;
                throw;
            }
        }

        public override void Close()
        {
            // Errors while stopping are swallowed, so Close always leaves the object marked closed
            // and NotConnected.
            try
            {
                CancelExposure();
                e9u_LSMD_end(0);
            }
            catch (Exception) { }

            isOpen = false;
            status = SpectrStatus.NotConnected;
        }

        public override bool IsOpen => isOpen;

        //Path to device (normally port name)
        private string devicePath;
        public override string DevicePath => devicePath;

        //Device name
        private string deviceName;
        public override string DeviceName => deviceName;

        //Device details
        private string manufacturer;
        public override string Manufacturer => manufacturer;

        private string serialNumber;
        public override string SerialNumber => serialNumber;

        public override string ToString() =>
            DeviceName + " (s/n: " + SerialNumber + ")";
        #endregion

        #region Device state

        //Number of pixels
        protected int pixelCount;
        public override int PixelCount => pixelCount;

        //Wavelengths
        protected float[]? wavelengths;
        public override float[]? Wavelengths => wavelengths;

        //Spectrometer software and firmware versions
        protected Version? softwareVersion;
        protected Version? hardwareVersion;

        public virtual string SoftwareVersion =>
            softwareVersion == null ? "" : softwareVersion.ToString();
        public virtual string HardwareVersion =>
            hardwareVersion == null ? "" : hardwareVersion.ToString();

        //Current settings of spectrometer


        public override float ActualTemperature => -300F;

        protected float exposureTime;
        protected float minExposureTime;
        protected float maxExposureTime;

        public override float ExposureTime
        {
            get => exposureTime;
            set
            {
                // The value is only stored here; it reaches the hardware when the next spectrum is
                // started.
                if (value < minExposureTime || value > maxExposureTime)
                    throw new ArgumentOutOfRangeException("Invalid exposure time.");
                exposureTime = value;
            }
        }
        public override float MinExposureTime => minExposureTime;
        public override float MaxExposureTime => maxExposureTime;

        protected int averaging;
        protected int maxAveraging;

        public override int Averaging
        {
            get => averaging;
            set
            {
                // maxAveraging is 1, so 1 is the only accepted value.
                if (value < 1 || value > maxAveraging)
                    throw new ArgumentOutOfRangeException("Invalid averaging value.");
                averaging = value;
            }
        }
        public override int MaxAveraging => maxAveraging;
        #endregion

        #region Spectrum acquistion

        /// <summary>
        /// Spectra still to take in the current series: 0 means none, a positive value counts down
        /// in GetSpectrumData, and a negative value is never decremented, so it keeps acquiring
        /// until CancelExposure.
        /// </summary>
        protected int numSpectraRemaining;

        //Exposure control
        public override void StartExposure(int NumSpectra)
        {
            // availableSpectra is reset so a frame left from an earlier request cannot be returned
            // for this one.
            numSpectraRemaining = NumSpectra;
            availableSpectra = 0;
            takeSpectrum();
        }

        /// <summary>
        /// The exposure time last written to the hardware, rounded to the sensor's step; GetStatus
        /// compares frame timestamps against it.
        /// </summary>
        private uint ui_exp_time;

        private void takeSpectrum()
        {
            // The frame time is set equal to the exposure time; e9u_LSMD_set_times rounds both and
            // raises each to the sensor minimum.
            e9u_LSMD_set_times(exposureTime, exposureTime + 0.0F);
            status = SpectrStatus.TakingSpectrum;
        }

        public override void CancelExposure()
        {
            // Zeroing the counter stops GetSpectrumData from re-arming and makes GetStatus report
            // Idle.
            numSpectraRemaining = 0;
            status = SpectrStatus.Idle;
        }

        //status
        SpectrStatus status;

        int availableSpectra;

        /// <summary>
        /// Each call processes at most one reply from the camera; callers poll until
        /// AvailableSpectra is non-zero.
        /// </summary>
        public override SpectrStatus GetStatus(out int AvailableSpectra)
        {
            if (!IsOpen)
            {
                AvailableSpectra = 0;
                return SpectrStatus.NotConnected;
            }

            if (status == SpectrStatus.TakingSpectrum)
            {
                // Only a data reply for channel 0 or a keep-alive reply is accepted; a keep-alive
                // leaves status unchanged so the next poll reads again.
                int ch0_response = e9u_LSMD_read_camera(0);
                for (; ; )
                {
                    if (ch0_response == -1)
                        throw new Exception("e9u_LSMD: Read Camera failed.");
                    else if (ch0_response != e9u_LSMD_DATA_CH0 &&
                             ch0_response != e9u_LSMD_STAY_ALIVE)
                        throw new Exception("Unexpected reply" + ch0_response + " from Read Camera.");
                    else if (ch0_response == e9u_LSMD_DATA_CH0)
                    {
                        // No new frame yet: status stays TakingSpectrum and the next poll tries
                        // again.
                        int iu_frames = e9u_LSMD_check_new_frames(0, 0);
                        if (iu_frames <= 0) break;

                        int i_stamp_stop = e9u_LSMD_get_reg32(0, e9u_LSMD_CH0_T_STAMP_EXP_STOP, e9u_LSMD_SH);
                        uint ui_stamp_start = (uint)e9u_LSMD_get_reg32(0, e9u_LSMD_CH0_T_STAMP_EXP_START, e9u_LSMD_SH);

                        // A frame whose measured exposure (stop stamp minus start stamp) differs
                        // from the programmed time was taken with older settings; for example,
                        // with a 10000 µs setting, a frame stamped 5000 µs apart is rejected.
                        if (i_stamp_stop - (int)ui_stamp_start != (int)ui_exp_time)
                        {
                            // The mismatched frame is consumed so the following poll looks at a
                            // newer one.
                            e9u_LSMD_update_memory(0, 0);
                            break;
                        }

                        status = SpectrStatus.Idle;
                        availableSpectra = iu_frames;
                    }
                    // The loop body always ends in a break, so it runs once per call.
                    break;
                }
            }

            AvailableSpectra = availableSpectra;
            // While more spectra of a series remain, TakingSpectrum is reported even when one is
            // ready, so callers should check AvailableSpectra rather than wait for Idle.
            return (status == SpectrStatus.Idle && numSpectraRemaining != 0)
                ? SpectrStatus.TakingSpectrum : status;
        }

        public override SpectrumData GetSpectrumData()
        {
            // Must follow a GetStatus call that found a matching frame.
            if (availableSpectra == 0) throw new Exception("No spectrum available.");

            // Pulls the latest frame into the library's memory before the pixel values are read.
            e9u_LSMD_update_memory(0, 0);
            var s = new SpectrumData();

            var values = new float[pixelCount];
            s.Values = values;
            for (int i = 0; i < pixelCount; i++)
                values[i] = e9u_LSMD_get_pixel_value(0, 0, (uint)i, 0);

            // The exposure time is read back from the register, so it reflects the rounded value
            // actually used, not the requested one.
            s.ExposureTime = (uint)e9u_LSMD_get_reg32(0, e9u_LSMD_CH0_EXP_TIME, 0) * 1e-6F; //us -> seconds
            s.Averaging = Averaging;
            // The timestamp estimates the start of the exposure by subtracting exposure time times
            // averaging from the current time.
            s.TimeStamp = DateTime.Now - TimeSpan.FromSeconds(exposureTime * averaging);

            availableSpectra = 0;
            // Only positive counts are decremented, so a negative count gives endless acquisition.
            if (numSpectraRemaining > 0) numSpectraRemaining--;

            // Re-arming here starts the next spectrum of the series as soon as the current one has
            // been read.
            if (numSpectraRemaining != 0)
                takeSpectrum();

            return s;
        }

        public override float[] GetSpectrum()
        {
            return GetSpectrumData().Values;
        }
        #endregion

        /// <summary>
        /// Converts seconds to microseconds, rounds down to a multiple of the hardware step, raises
        /// the result to the minimum, and writes both registers.
        /// </summary>
        private void e9u_LSMD_set_times(float expTime, float frameTime)
        {
            int errors = 0;
            // Example: with expTime 0.01 s and a step of 3 µs, 10000 µs becomes 3333 × 3 = 9999
            // µs; with a step of 8 it stays 10000.
            ui_exp_time = Convert.ToUInt32(expTime * 1e6F);
            ui_exp_time /= stepExposureTime_us;
            ui_exp_time *= stepExposureTime_us;
            if (ui_exp_time < minExposureTime_us) ui_exp_time = minExposureTime_us;

            uint ui_frame_time = Convert.ToUInt32(frameTime * 1e6F);
            ui_frame_time /= stepFrameTime_us;
            ui_frame_time *= stepFrameTime_us;
            if (ui_frame_time < minFrameTime_us) ui_frame_time = minFrameTime_us;

            // As in Open, the codes are ORed so all three calls run and any non-zero code raises
            // the exception.
            if ((errors | e9u_LSMD_set_reg(0, e9u_LSMD_CH0_FRAME_TIME, ui_frame_time) |
                 e9u_LSMD_set_reg(0, e9u_LSMD_CH0_EXP_TIME, ui_exp_time) |
                 e9u_LSMD_update_regs(0)) != 0)
                throw new Exception("Error setting e9u_LSMD parameters.");
        }

        /// <summary>
        /// A blocking alternative to polling: it programs the times, then takes frames until one
        /// shows the programmed exposure between its timestamps.
        /// </summary>
        private void e9u_LSMD_wait_times(float expTime, float frameTime)
        {
            e9u_LSMD_set_times(expTime, frameTime);
            uint ui_stamp_stop, ui_stamp_start;
            do
            {
                e9u_LSMD_get_next_frame();
                ui_stamp_stop = (uint)e9u_LSMD_get_reg32(0, e9u_LSMD_CH0_T_STAMP_EXP_STOP, e9u_LSMD_SH);
                ui_stamp_start = (uint)e9u_LSMD_get_reg32(0, e9u_LSMD_CH0_T_STAMP_EXP_START, e9u_LSMD_SH);
                // The uint subtraction wraps, so a stop stamp that rolled over past zero still
                // gives the right difference.
                e9u_LSMD_get_reg32(0, e9u_LSMD_CH0_EXP_TIME, e9u_LSMD_TX);
            } while (ui_stamp_stop - ui_stamp_start != ui_exp_time);
        }

        /// <summary>
        /// Blocks until the library reports a new channel-0 frame.
        /// </summary>
        private void e9u_LSMD_get_next_frame()
        {
            do
            {
                // When the library's own reading thread is not running, replies are read here
                // directly; otherwise the method sleeps 1 ms and lets that thread fill the buffer.
                if ((e9u_LSMD_get_status_flag(0) & e9u_LSMD_THREAD) == 0)
                {
                    if (e9u_LSMD_read_camera(0) == e9u_LSMD_FAIL)
                        throw new Exception("e9u_LSMD: Read Camera failed.");
                }
                else
                    Thread.Sleep(1);
            } while (e9u_LSMD_check_new_frames(0, 0) == 0);
        }

        /// <summary>
        /// Waits for and skips the given number of frames; 0 returns at once.
        /// </summary>
        private void e9u_LSMD_discard_frames(uint numFrames)
        {
            for (int i = 0; i < numFrames; i++)
                e9u_LSMD_get_next_frame();
        }

        /// <summary>
        /// Delegate signatures for the native exports, all StdCall, with camera index, channel and
        /// register numbers passed as unsigned integers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_begin(uint ui_camera_index, string c_device);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_board_info(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_check_new_frames(uint ui_camera_index, uint ui_channel);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_diff32(uint ui_minuend, uint ui_subtrahend);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_end(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_get_dark_value(uint ui_camera_index, uint ui_channel, uint ui_x_position,
                                                      uint ui_y_position);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_get_pixel_value(uint ui_camera_index, uint ui_channel, uint ui_x_position,
                                                       uint ui_y_position);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_get_reg16(uint ui_camera_index, uint ui_register, uint ui_value_index,
                                                 uint ui_rx_tx);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_get_reg32(uint ui_camera_index, uint ui_register, uint ui_rx_tx);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_get_status_flag(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint te9u_LSMD_minimum_exposure(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint te9u_LSMD_minimum_frame(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_read_camera(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_set_reg(uint ui_camera_index, uint ui_register, uint ui_value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint te9u_LSMD_step_exposure(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint te9u_LSMD_step_frame(uint ui_camera_index);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_update_memory(uint ui_camera_index, uint ui_channel);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int te9u_LSMD_update_regs(uint ui_camera_index);

        /// <summary>
        /// Delegate fields bound in the constructor; any native call before construction completes
        /// would hit a null field.
        /// </summary>
        private IntPtr libe9u;
        private te9u_LSMD_begin e9u_LSMD_begin;
        private te9u_LSMD_end e9u_LSMD_end;
        private te9u_LSMD_board_info e9u_LSMD_board_info;
        private te9u_LSMD_minimum_exposure e9u_LSMD_minimum_exposure;
        private te9u_LSMD_step_exposure e9u_LSMD_step_exposure;
        private te9u_LSMD_minimum_frame e9u_LSMD_minimum_frame;
        private te9u_LSMD_step_frame e9u_LSMD_step_frame;
        private te9u_LSMD_set_reg e9u_LSMD_set_reg;
        private te9u_LSMD_update_regs e9u_LSMD_update_regs;
        private te9u_LSMD_read_camera e9u_LSMD_read_camera;
        private te9u_LSMD_check_new_frames e9u_LSMD_check_new_frames;
        private te9u_LSMD_diff32 e9u_LSMD_diff32;
        private te9u_LSMD_update_memory e9u_LSMD_update_memory;
        private te9u_LSMD_get_reg16 e9u_LSMD_get_reg16;
        private te9u_LSMD_get_reg32 e9u_LSMD_get_reg32;
        private te9u_LSMD_get_pixel_value e9u_LSMD_get_pixel_value;
        private te9u_LSMD_get_dark_value e9u_LSMD_get_dark_value;
        private te9u_LSMD_get_status_flag e9u_LSMD_get_status_flag;

        /// <summary>
        /// The Win32 device namespace prefix, needed to open COM ports by name.
        /// </summary>
        private const string e9u_LSMD_UART_DIRPREFIX = "\\\\.\\";

        /// <summary>
        /// Register numbers passed to e9u_LSMD_set_reg and the get_reg calls.
        /// </summary>
        private const int e9u_LSMD_CH0_CONTROL = 0;
        private const int e9u_LSMD_CH0_EXP_TIME = 1;
        private const int e9u_LSMD_CH0_FRAME_TIME = 2;
        private const int e9u_LSMD_CH0_TRIG_DELAY = 3;
        private const int e9u_LSMD_CH0_T_STAMP_EXP_STOP = 5;
        private const int e9u_LSMD_CH0_T_STAMP_EXP_START = 6;
        private const int e9u_LSMD_CH0_T_STAMP_TRIG = 7;

        private const int e9u_LSMD_CH0_DARK_PRE = 11;
        private const int e9u_LSMD_CH0_PIXEL = 12;
        private const int e9u_LSMD_CH0_DARK_POST = 13;
        private const int e9u_LSMD_CH0_ADC = 14;

        private const int e9u_LSMD_CH0_TYPE = 15;

        private const int e9u_LSMD_GLOBAL_CONTROL = 128;
        private const int e9u_LSMD_VENDOR = 141;
        private const int e9u_LSMD_BOARD_TYPE = 142;
        private const int e9u_LSMD_FPGA_VERSION = 143;
        private const int e9u_LSMD_I2C = 144;
        /// <summary>
        /// Reply codes returned by e9u_LSMD_read_camera, checked in GetStatus.
        /// </summary>
        private const int e9u_LSMD_DATA_CH0 = 240;
        private const int e9u_LSMD_QUERY_REGS = 254;
        private const int e9u_LSMD_STAY_ALIVE = 255;

        /// <summary>
        ///  Settings for REG_CH0_CONTROL (register 0, 16 bit)
        /// </summary>
        private const int e9u_LSMD_C0C_EXP_INT = 1;
        private const int e9u_LSMD_C0C_EXPOSURE = 2;
        private const int e9u_LSMD_C0C_TRIG_INT = 16;
        private const int e9u_LSMD_C0C_TRIG_EXT = 32;
        private const int e9u_LSMD_C0C_TRIG_USB = 64;
        private const int e9u_LSMD_C0C_TRIG_DEBOUNCE = 128;
        private const int e9u_LSMD_C0C_PIX_DUMMY = 256;
        private const int e9u_LSMD_C0C_PIX_DARK = 512;
        private const int e9u_LSMD_C0C_PIX_VALUE = 1024;
        private const int e9u_LSMD_C0C_FILL_DITH = 0;
        private const int e9u_LSMD_C0C_FILL_ZERO = 4096;
        private const int e9u_LSMD_C0C_FILL_LIN = 8192;
        private const int e9u_LSMD_C0C_FILL_ONES = 12288;

        private const int e9u_PDMD_C0C_1e03_V_A = 196608;
        private const int e9u_PDMD_C0C_1e04_V_A = 262144;
        private const int e9u_PDMD_C0C_1e05_V_A = 327680;
        private const int e9u_PDMD_C0C_1e06_V_A = 393216;
        private const int e9u_PDMD_C0C_1e07_V_A = 458752;

        private const int e9u_PDMD_C0C_1e06_V_C = 1441792;
        private const int e9u_PDMD_C0C_1e07_V_C = 1507328;
        private const int e9u_PDMD_C0C_1e08_V_C = 1572864;
        private const int e9u_PDMD_C0C_1e09_V_C = 1638400;
        private const int e9u_PDMD_C0C_1e10_V_C = 1703936;

        private const int e9u_PDMD_C0C_1e09_V_As = 2686976;
        private const int e9u_PDMD_C0C_1e10_V_As = 2752512;
        private const int e9u_PDMD_C0C_1e11_V_As = 2818048;
        private const int e9u_PDMD_C0C_1e12_V_As = 2883584;
        private const int e9u_PDMD_C0C_1e13_V_As = 2949120;

        private const int e9u_PDMD_C0C_CHK_GAIN = 4128768;
        private const int e9u_PDMD_C0C_DISCONNECT = 4194304;
        private const int e9u_PDMD_C0C_DISCHARGE = 8388608;

        /// <summary>
        /// Settings for REG_GC_CONTROL (register 128)
        /// </summary>
        private const int e9u_LSMD_GC_CHANNEL_0 = 1;
        private const int e9u_LSMD_GC_STAY_ALIVE = 256;
        private const int e9u_LSMD_GC_SEND_CONF = 512;
        private const int e9u_LSMD_GC_SEND_TIME = 1024;
        private const int e9u_LSMD_GC_SEND_TYPE = 2048;

        /// <summary>
        /// Values for the ui_rx_tx argument of the get_reg calls: Open reads the pixel count with
        /// RX, while timestamps are read with SH.
        /// </summary>
        private const int e9u_LSMD_TX = 1;
        private const int e9u_LSMD_RX = 0;

        private const int e9u_LSMD_SH = 2;
        private const int e9u_LSMD_DT = 3;

        private const int e9u_LSMD_VER = 0;
        private const int e9u_LSMD_HOR = 1;
        private const int e9u_LSMD_FPGA_BOARD = 1;
        private const int e9u_LSMD_SENSOR_BOARD = 2;

        /// <summary>
        /// camera states
        /// </summary>
        private const int e9u_LSMD_NONE = 0;
        /// <summary>
        /// Bit flags from e9u_LSMD_get_status_flag; THREAD is the one tested in
        /// e9u_LSMD_get_next_frame.
        /// </summary>
        private const int e9u_LSMD_OPENED = 1;
        private const int e9u_LSMD_QUERIED = 2;
        private const int e9u_LSMD_VERIFIED = 4;
        private const int e9u_LSMD_ALLOCATED = 8;
        private const int e9u_LSMD_STARTED = 16;
        private const int e9u_LSMD_SYNC = 32;
        private const int e9u_LSMD_READ = 64;
        private const int e9u_LSMD_COPY = 128;
        private const int e9u_LSMD_LOCK = 256;
        private const int e9u_LSMD_PAUSE = 512;
        private const int e9u_LSMD_THREAD = 1024;
        private const int e9u_LSMD_REQUEST_QUIT = 2048;

        /// <summary>
        /// error codes
        /// </summary>
        private const int e9u_LSMD_FAIL = -1;

        /// <summary>
        /// Performance values
        /// </summary>
        private const int e9u_LSMD_C0C_DEFAULT = (((((((e9u_LSMD_C0C_FILL_ZERO + e9u_LSMD_C0C_PIX_VALUE) +
                                                       e9u_LSMD_C0C_PIX_DARK) + e9u_LSMD_C0C_PIX_DUMMY) +
                                                     e9u_LSMD_C0C_TRIG_DEBOUNCE) + e9u_LSMD_C0C_TRIG_USB) +
                                                   e9u_LSMD_C0C_TRIG_EXT) + e9u_LSMD_C0C_EXPOSURE) +
                                                 e9u_LSMD_C0C_EXP_INT; /* 5777 */

        /// <summary>
        /// Both default words are sums of distinct single-bit flags, so each sum equals their
        /// bitwise OR; Open writes them to the CH0 control and global control registers.
        /// </summary>
        private const int e9u_LSMD_GC_DEFAULT = ((e9u_LSMD_GC_SEND_TYPE + e9u_LSMD_GC_SEND_TIME) +
                                                 e9u_LSMD_GC_SEND_CONF) + e9u_LSMD_GC_STAY_ALIVE +
                                                e9u_LSMD_GC_CHANNEL_0; /* 1793 */
    }
}
