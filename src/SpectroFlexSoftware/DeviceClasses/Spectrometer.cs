/*
 * Holds device settings and drives two spectrometers that share one polling lifecycle.
 * SettingsItem keeps each setting as a raw 32-bit word and as text, and converts between them
 * according to Type. ShortLinkSpectrometer sends ASCII commands over USB; every reply lands in one
 * shared buffer, with a status digit in byte 0 and the payload from byte 4. For both spectrometers
 * a caller runs Open, then StartExposure, then polls GetStatus, which reads, averages and queues
 * spectra and requests the next one. SimulatedSpectrometer uses a timer instead of device commands
 * and produces a Gaussian peak with random noise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;

namespace DeviceClasses
{
    public class SettingsItem
    {
        /// <summary>
        /// Raw 32-bit word for the setting; float, version and hex values are all stored as their
        /// bit pattern here.
        /// </summary>
        public int ValueAsFourBytes;
        /// <summary>
        /// Raw limit words, read according to Type; a limit is checked only when max is greater
        /// than min in that reading.
        /// </summary>
        private int min;
        private int max;
        private int def;

        // Accessor for the member Value
        public string Value { get; internal set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Minimum { get; protected set; }
        public string Maximum { get; protected set; }
        public string Default { get; protected set; }
        public bool IsReadOnly { get; set; }
        public bool HasChanged { get; set; }

        /// <summary>
        /// Set the value from a string.
        /// </summary>
        /// <param name="newValue">New value as a string.</param>
        /// <returns>true, if the string could be converted, false otherwise.</returns>
        public bool SetValue(string newValue)
        {
            // String settings skip parsing and limit checks and compare the text directly.
            if (this.Type == (int)SettingsDataType.String)
            {
                if (Value != newValue)
                {
                    Value = newValue;
                    HasChanged = true;
                }
                return true;
            }

            int NewValueAsFourBytes;
            // Change detection compares raw words, so for a Float setting "1.0" and "1" count as
            // the same value.
            if (TryConvertToFourBytesAndCheckLimits(newValue, out NewValueAsFourBytes))
            {
                if (NewValueAsFourBytes != ValueAsFourBytes)
                {
                    // Value is rebuilt from the parsed word, so the text is normalised, e.g. Int32
                    // input "007" is stored as "7".
                    Value = ConvertFourByteToString(NewValueAsFourBytes);
                    ValueAsFourBytes = NewValueAsFourBytes;
                    HasChanged = true;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Set the value from a 32-bit integer.
        /// </summary>
        /// <param name="Val">New value.</param>
        public void SetValueFromFourByte(int Val)
        {
            // Unlike SetValue, this does not set HasChanged.
            Value = ConvertFourByteToString(Val);
            ValueAsFourBytes = Val;
        }


        /// <summary>
        /// Set minimum, maximum and default values.
        /// </summary>
        /// <param name="Min">Minimum value.</param>
        /// <param name="Max">Maximum value.</param>
        /// <param name="Def">Default value.</param>
        public void SetMinMaxDefFromFourBytes(int Min, int Max, int Def)
        {
            min = Min; max = Max; def = Def;
            Minimum = ConvertFourByteToString(Min);
            Maximum = ConvertFourByteToString(Max);
            Default = ConvertFourByteToString(Def);
            // Minimum "1" and maximum "0" indicate that there is no limit:
            if (Minimum == "1" && Maximum == "0")
            {
                Minimum = "";
                Maximum = "";
            }
        }


        private string ConvertFourByteToString(int fb)
        {
            switch ((SettingsDataType)this.Type)
            {
                case SettingsDataType.Int32:
                    return fb.ToString();

                case SettingsDataType.UInt32:
                    uint u = (uint)fb;
                    return u.ToString();

                case SettingsDataType.Float:
                    // Reinterprets the bits of fb as an IEEE float instead of converting the
                    // number.
                    float f = BitConverter.ToSingle(BitConverter.GetBytes(fb), 0);
                    return f.ToString();

                case SettingsDataType.Version:
                    byte[] vb = BitConverter.GetBytes(fb);
                    return vb[3].ToString() + "." + vb[2].ToString() + "." + vb[1].ToString() + "." + vb[0].ToString();
                    
                case SettingsDataType.String:
                    return "???";

                case SettingsDataType.Boolean:
                    if (fb == 0)
                        return "false";
                    else
                        return "true";

                case SettingsDataType.Hex:
                    uint h = (uint)fb;
                    // Always eight upper-case digits, e.g. -1 gives "FFFFFFFF".
                    return h.ToString("X8");

                case SettingsDataType.Date:
                    uint d = (uint)fb;
                    return d.ToString();

                default:
                    return "DataType " + this.Type.ToString() + " not implemented yet";
            }
        }

        public object GetValueAsObject()
        {
            // Returns a typed value for the caller; Version and Date come back as strings rather
            // than numbers.
            switch ((SettingsDataType)this.Type)
            {
                case SettingsDataType.Int32:
                    return ValueAsFourBytes;

                case SettingsDataType.UInt32:
                    return (uint)ValueAsFourBytes;

                case SettingsDataType.Float:
                    return BitConverter.ToSingle(BitConverter.GetBytes(ValueAsFourBytes), 0);

                case SettingsDataType.Version:
                    byte[] vb = BitConverter.GetBytes(ValueAsFourBytes);
                    return vb[3].ToString() + "." + vb[2].ToString() + "." + vb[1].ToString() + "." + vb[0].ToString();

                case SettingsDataType.String:
                    return Value;

                case SettingsDataType.Boolean:
                    return ValueAsFourBytes != 0;

                case SettingsDataType.Hex:
                    return (uint)ValueAsFourBytes;

                case SettingsDataType.Date:
                    return Value;

                default:
                    return "DataType " + this.Type.ToString() + " not implemented yet";
            }

        }

        /// <summary>
        /// Parses str according to Type into a raw word in fb and returns false when parsing fails
        /// or the value is outside min..max.
        /// </summary>
        private bool TryConvertToFourBytesAndCheckLimits(string str, out int fb)
        {
            switch ((SettingsDataType)this.Type)
            {
                case SettingsDataType.Int32:
                    {
                        bool ret = int.TryParse(str, out fb);
                        // With min 0 and max 100, "150" parses but fails this check; with min 0
                        // and max 0 any int is accepted.
                        if (max > min)      // Otherwise do not check.
                        {
                            if ((fb < min) || (fb > max))
                                ret = false;
                        }
                        return ret;
                    }

                case SettingsDataType.UInt32:
                    {
                        // Limits are compared as unsigned, so a raw max of -1 acts as 4294967295.
                        bool ret = uint.TryParse(str, out uint u);
                        if (((uint)max > (uint)min))
                        {
                            if ((u < (uint)min) || (u > (uint)max))
                                ret = false;
                        }
                        fb = (int)u;
                        return ret;
                    }

                case SettingsDataType.Float:
                    float f = 0;
                    // In the German culture comma is the decimal separator. Other decimal separators are not converted.
                    // This is required for compatibility.
                    str = str.Replace(',', '.');    // Replace all commas with points.
                    // After the comma replacement, "2,5" becomes "2.5" and parses to 2.5 under the
                    // invariant culture.
                    bool retflt = float.TryParse(str, NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out f);
                    // Float limits are stored as bit patterns and must be reinterpreted, not cast.
                    float fmin = BitConverter.ToSingle(BitConverter.GetBytes(min), 0);
                    float fmax = BitConverter.ToSingle(BitConverter.GetBytes(max), 0);
                    if (fmax > fmin)    // Otherwise do not check.
                    {
                        if ((f < fmin) || (f > fmax))
                            retflt = false;
                    }
                    fb = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
                    return retflt;

                case SettingsDataType.Boolean:
                    str = str.Trim().ToLower();
                    // "false" is accepted only when the lower limit allows 0, and "true" only when
                    // the upper limit allows 1 or more.
                    if ((str == "false") && (min == 0))
                    {
                        fb = 0;
                        return true;
                    }
                    if ((str == "true") && (max >= 1))
                    {
                        fb = 1;
                        return true;
                    }
                    fb = 0;
                    return false;

                case SettingsDataType.Hex:
                    // HexNumber takes no "0x" prefix; "FFFFFFFF" parses to -1, which the unsigned
                    // comparison below treats as 4294967295.
                    bool rethex = int.TryParse(str, NumberStyles.HexNumber, null, out fb);
                    if ((uint)max > (uint)min)
                    {
                        if (((uint)fb < (uint)min) || ((uint)fb > (uint)max))
                            rethex = false;
                    }
                    return rethex;

                case SettingsDataType.String: // Not used at the moment. Type String will be checked in main SetValue()
                    bool retst = uint.TryParse(str, out uint lstr);
                    fb = (int)lstr;
                    return retst;

                case SettingsDataType.Date:
                // Date values cannot be set from text; SetValue returns false for them.
                default:
                    fb = 0;
                    return false;
            }
        }
    }



	/// <summary>
	/// Spectrometer with a classic line array as detector, connected via an FTDI USB interface.
	/// 
	/// Averaging is supported, but one spectrum is always returned
	///		after exposure cycle of one spectrum.
	/// 
	/// </summary>
	public class ShortLinkSpectrometer : ClassicArraySpectrometer
	{
		/// <summary>
		/// Every command and reply goes through this interface; once it is closed,
		/// sendReceiveMessage throws.
		/// </summary>
		FtdiWinUsbInterface usb;
		int maxValue;
		int dataCount;
		int firstDarkPixel;
		int numDarkPixels;
		/// <summary>
		/// When true, takeSpectrumRaw stores samples in reverse order.
		/// </summary>
		bool mirrorSpectrum;

		SpectrumData spd;
		DateTime t1;

		/// <summary>
		/// Search for available devices.
		/// </summary>
		/// <returns>List of specrometer interfaces.</returns>
		public static ShortLinkSpectrometer[] FindDevices()
		{
			List<ShortLinkSpectrometer> ret = new List<ShortLinkSpectrometer>();

			foreach (string devicePath in FtdiWinUsbInterface.FindInterfaces())
				ret.Add(new ShortLinkSpectrometer(devicePath));
			return ret.ToArray();
		}

		/// <summary>
		/// One buffer is shared by every command, and each reply overwrites it, so a reply must be
		/// read before the next command is sent.
		/// </summary>
		public byte[] replyBuffer = new byte[20000];

		public ShortLinkSpectrometer(string devicePath)
		{
			usb = new FtdiWinUsbInterface(devicePath);
			// Upper limit for averaging; 65535 is the largest value that fits in 16 bits.
			this.maxAveraging = 65535;
		}

		public override void Open()
		{
			// The interface must be open before the first command, because sendReceiveMessage
			// throws on a closed interface.
			usb.Open();
			try
			{
				Write("RES");

				// Replies are read in this order and stored in the fields that later size the
				// buffers and control how spectra are decoded.
				maxValue = ReadInt("DV?");
				pixelCount = ReadInt("DP?");
				dataCount = ReadInt("DC?");
				firstDarkPixel = ReadInt("DDD?");
				numDarkPixels = ReadInt("DDN?");
				ReadInt("DDF");
				firstSpectrumPixel = ReadInt("DDF?");
				mirrorSpectrum = (ReadInt("DR?") == 1);
				ReadInt("DY?");

				// The device reports times in microseconds; a reply of 100000 becomes 0.1 s.
				minExposureTime = ReadInt("LTN?") * 1e-6f;
				maxExposureTime = ReadInt("LTP?") * 1e-6f;

				// The raw buffer holds dataCount samples, while wavelengths and scaling use
				// pixelCount.
				rawspecbuffer = new int[dataCount];
				wavelengths = new float[pixelCount];
				for (int i = 0; i < pixelCount; i++)
				{
					// Linear axis: pixel 0 maps to 350, pixel 100 to 370.
					wavelengths[i] = 350f + i * 0.2f;
				}
				this.exposureTime = ReadInt("T?") * 1e-6f;
				// Marks the device time as current so updateExposureTimeInDevice sends nothing
				// until exposureTime changes.
				exposureTimeInDevice = exposureTime;
				this.spdQueue.Clear();
			}
			catch
			{
				// Any failure during setup closes the interface again before the exception is
				// rethrown.
				usb.Close();
				throw;
			}
		}

		public override void Close()
		{
			if (usb.IsOpen)
			{
				try
				{
					// The closing command is best effort; the interface is closed even if it
					// fails.
					Write("BYE");
				}
				catch (Exception)
				{
				  // Ignore error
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

		public override string SoftwareVersion
		{
			get { return ReadString("DO"); }
		}

		public override string HardwareVersion
		{
			get { return ReadString("DH"); }
		}

		public override string ToString()
		{
			return DeviceName + " (s/n: " + SerialNumber + ")";
		}
		public override float ActualTemperature
        {
            // Shortlink spectrometers do not have a temperature sensor.
            get { return -300; }  // Return invalid temperature.
        }
		
		public string AdditionalInformation
		{
			get { return ""; }
		}

		protected override void updateExposureTimeInDevice()
		{
			if (exposureTime != exposureTimeInDevice)
			{
                // Seconds are converted back to rounded microseconds, e.g. 0.0123456 s is sent as
                // 12346.
                WriteInt("T=", Convert.ToInt32(exposureTime * 1e6f)); 
                exposureTimeInDevice = exposureTime;
			}
		}

		public override void StartExposure(int NumSpectra)
		{
			this.exposureType = ExposureTypes.Normal;

			spd = null;
			spdQueue.Clear();

			// -1 means continuous acquisition, keeping only the newest spectrum; a positive value
			// is a count that GetStatus decrements; 0 requests nothing.
			numSpectraRemaining = NumSpectra;

			// Set new exposure time before request a new spectrum.
			updateExposureTimeInDevice();

			requestSpectrumFromDevice();
		}

		private void requestSpectrumFromDevice()
		{
			if (numSpectraRemaining != 0)
			{
				// Expected end of the exposure; GetStatus here does not check it and relies on the
				// device status.
				t1 = DateTime.Now + TimeSpan.FromSeconds(exposureTimeInDevice);

				Write("ST");
			}
		}

		/// <summary>
		/// Stop exposure as soon as possible
		/// (e.g. at the end of the current exposure cycle).
		/// </summary>
		public override void CancelExposure()
		{
			this.numSpectraRemaining = 0;
			// Exposure time is synced afterwards, so a change made during acquisition still
			// reaches the device.
			Write("CL");
			updateExposureTimeInDevice();
		}

		/// <summary>
		/// Get state of spectrometer.
		/// </summary>
		/// <param name="AvailableSpectra">Number of available spectra in internal queue.</param>
		/// <returns>Current status.</returns>
		public override SpectrStatus GetStatus(out int AvailableSpectra)
		{
			// Get System status from Device
			if (!this.IsOpen)
			{
				AvailableSpectra = 0;
				return SpectrStatus.NotConnected;
			}

			bool takeNewSpectrum = false;

			// The device status is used only for the error check and for spotting the
			// WaitingForTemperature value; the returned status is derived from
			// numSpectraRemaining.
			SpectrStatus status = (SpectrStatus)ReadInt("S?");
			if ((int)status < 0)
			{
				throw new Exception("Device returned error status " + status.ToString() + ".");
			}
			else
			{
				// On this device that value is what triggers reading a spectrum, and it is
				// reported to the caller as Idle.
				if (status == SpectrStatus.WaitingForTemperature)
				{
					status = SpectrStatus.Idle;
					takeNewSpectrum = true;
				}
			}

			if (takeNewSpectrum)
			{
				takeSpectrumRaw();
				// Each raw frame is fed into averagingCycle; only when it returns true does spd
				// hold a finished spectrum to queue.
				if (averagingCycle(ref spd))
				{
					float[] values = spd.Values;
					// Scale data.
					if (spd.Averaging > 1)
					{
						int d = spd.Averaging;
						for (int i = 0; i < this.pixelCount; i++)
						{
							// Turns the accumulated values into a mean, e.g. with Averaging 4 a
							// value of 800 becomes 200.
							values[i] /= d;
						}
					}
					if (this.numSpectraRemaining == -1)
					{
						this.spdQueue.Clear();  // Always save one spectrum.
					}
					this.spdQueue.Enqueue(spd);
					// Clearing spd makes the next averagingCycle call start a new spectrum.
					spd = null;
					if (this.numSpectraRemaining > 0)
					{
						this.numSpectraRemaining--;
					}
					// Set new exposure time before request a new spectrum.
					updateExposureTimeInDevice();
				}
				// The next frame is requested after every frame, whether or not an average was
				// completed; it is skipped once numSpectraRemaining reaches 0.
				requestSpectrumFromDevice();
			}

			AvailableSpectra = spdQueue.Count;
			if (this.numSpectraRemaining != 0)
			{
				return SpectrStatus.TakingSpectrum;
			}
			else
			{
				return SpectrStatus.Idle;
			}
		}

		protected override void takeSpectrumRaw()
		{
			// The reply stays in replyBuffer and is decoded below.
			ReadBulk("R?");

			int checksum = 0;

			for (int j = 0; j < (dataCount * 2); j++)
			{
				checksum += replyBuffer[j];
			}
			// Only the low 8 bits of the byte sum over the first 2 × dataCount reply bytes must be
			// zero.
			if ((byte)checksum != 0)
			{
				throw new CommunicationException("Checksum error in spectrum.");
			}

			for (int p = 0; p < dataCount; p++)
			{
				// Samples are little-endian 16-bit words starting at byte 4; with dataCount 1024
				// and mirroring, sample 0 goes to index 1023.
				rawspecbuffer[mirrorSpectrum ? dataCount - 1 - p : p] = BitConverter.ToUInt16(replyBuffer, 4 + 2 * p);
			}
		}		

		void Write(string cmd)
		{
			sendReceiveMessage(cmd, replyBuffer);
		}

		public void WriteInt(string cmd, int value)
		{
			sendReceiveMessage(cmd + value, replyBuffer);
		}

		/// <summary>
		/// Request string information from device.
		/// </summary>
		/// <param name="cmd">Command</param>
		/// <returns>null terminated string form device.</returns>
		public string ReadString(string cmd)
		{
			// The text starts at byte 4 and ends at the first zero byte or at the end of the
			// reply; with count 10 and a zero at index 7, three characters are returned.
			int count = sendReceiveMessage(cmd, replyBuffer);
			int i = Array.IndexOf<byte>(replyBuffer, 0, 4, count - 4);
			if (i < 0)
			{
				i = count;
			}
			return System.Text.Encoding.ASCII.GetString(replyBuffer, 4, i-4);
		}

		/// <summary>
		/// Read integer as answer from a device (request value).
		/// This function converts the received data into a signed integer.
		/// </summary>
		/// <param name="cmd">Device command in ASCII format.</param>
		/// <returns>32-bit integer value from device interpreted as signed integer.</returns>
		public int ReadInt(string cmd)
		{
			sendReceiveMessage(cmd, replyBuffer);
			// The value is the four bytes at offset 4, read in host byte order.
			return BitConverter.ToInt32(replyBuffer, 4);
		}

		private int ReadBulk(string cmd)
		{
			return sendReceiveMessage(cmd, replyBuffer);
		}

		void WriteBulk(string cmd)
		{
		}
	

		/// <summary>
		/// Wait for reply from device.
		/// </summary>
		/// <param name="cmd">Device command in ASCII format.</param>
		/// <param name="replyBuffer">Buffer to send reply to.</param>
		/// <returns>Number of bytes received.</returns>
		public virtual int sendReceiveMessage(string cmd, byte[] replyBuffer)
		{
            // Every command is one write followed by one read of up to the whole reply buffer; the
            // status byte is checked before the payload is used.
            if (usb == null || !usb.IsOpen)
			{
				throw new Exception("Interface is closed.");
			}
			
			byte[] message = System.Text.Encoding.ASCII.GetBytes(cmd);
			usb.Write(message, message.Length);
			int length = usb.Read(replyBuffer, replyBuffer.Length);
			if (length == 0)
			{
				throw new CommunicationException("No reply from device.");
			}
			// The status is an ASCII digit, so '0' gives 0 and '3' gives 3; any byte that maps
			// outside 0..10 falls through to the generic error below.
			int status = replyBuffer[0] - '0';

			switch (status)
			{
				case 0: return length;
				case 1: throw new Exception("Invalid command."); 
				case 2: throw new ArgumentException("Invalid parameter sent to device."); 
				case 3: throw new ArgumentException("Invalid value."); 
				case 4: throw new ArgumentException("Invalid code."); 
				case 5: throw new InvalidOperationException("Device is locked."); 
				case 6: throw new NotSupportedException("Function is not supported."); 
				case 7: throw new CommunicationException("A timeout error occurred."); 
				case 8: throw new InvalidOperationException("The value is not available."); 
				case 9: throw new InvalidOperationException("The device is not resetted."); 
				case 10: throw new InvalidOperationException("The data is not available."); 
			}
			// Reached for unknown codes, including negative ones from bytes below '0'.
			throw new Exception("Error code " + status.ToString() + " received from device.");
		}

	}



	/// <summary>
	/// Software simulation of an belderio photonics spectrometer.
	/// </summary>
	public class SimulatedSpectrometer : ClassicArraySpectrometer, IThermometer
	{
		/// <summary>
		/// Stands in for the device connection; only Open and Close change it.
		/// </summary>
		bool isOpen = false;
		string deviceName;
		string manufacturer;
		string serialNumber;

		SpectrumData spd;
		DateTime t1;

		public static SimulatedSpectrometer[] FindDevices()
		{
			List<SimulatedSpectrometer> specs = new List<SimulatedSpectrometer> { new SimulatedSpectrometer() };
			return specs.ToArray();
		}

		Random rnd = new Random();

		public SimulatedSpectrometer()
		{
			// Fixed identity values, since no hardware is queried.
			manufacturer = "Belderio Photonics";
			deviceName = "Simulated Spectrometer";
			serialNumber = "000001";
			minExposureTime = 1e-6f;
			maxExposureTime = 60;
			this.maxAveraging = 65535;
		}

		public override void Open()
		{
			try
			{
				isOpen = true;
				// Waits 200 ms to mimic the time a real device takes to open.
				System.Threading.Thread.Sleep(200);

				pixelCount = 2048;
				rawspecbuffer = new int[pixelCount];
				wavelengths = new float[pixelCount];
				for (int i = 0; i < pixelCount; i++)
				{
					wavelengths[i] = 350f + i * 0.2f;
				}
				this.exposureTime = 0.1f;
				exposureTimeInDevice = exposureTime;
				this.spdQueue.Clear();
				// Sets numSpectraRemaining to 0 so that nothing is acquired until StartExposure.
				CancelExposure();
			}
			catch
			{
				isOpen = false;
				throw;
			}
		}

		public override void Close()
		{
			try
			{
				CancelExposure();
			}
			catch (Exception)
			{
				// Ignore error
			}
			isOpen = false;
		}

		public override bool IsOpen
		{
			get { return isOpen; }
		}

		public override string DevicePath
		{
			get { return  ""; }
		}

		public override string DeviceName
		{
			get { return deviceName; }
		}

		public override string Manufacturer
		{
			get { return manufacturer; }
		}

		public override string SerialNumber
		{
			get { return serialNumber; }
		}

		public override string ToString()
		{
			return deviceName + " (s/n: " + serialNumber + ")";
		}
		public override float ActualTemperature 
		{
			// Returns 25.0 to 25.8 in steps of 0.1, because Next(9) yields 0 to 8.
			get {  return 25 + rnd.Next(9) * .1f; }
		}
		
		public string AdditionalInformation
		{
			get { return ""; }
		}

		protected override void updateExposureTimeInDevice()
		{
			if (exposureTime != exposureTimeInDevice)
			{
				exposureTimeInDevice = exposureTime;
			}
		}

		public override void StartExposure(int NumSpectra)
		{
			this.exposureType = ExposureTypes.Normal;

			spd = null;
			spdQueue.Clear();

			numSpectraRemaining = NumSpectra;

			// Set new exposure time before request a new spectrum.
			updateExposureTimeInDevice();

			requestSpectrumFromDevice();
		}

		private void requestSpectrumFromDevice()
		{
			if (numSpectraRemaining != 0)
			{
				// Unlike the hardware class, GetStatus uses this time to decide when a simulated
				// frame is ready.
				t1 = DateTime.Now + TimeSpan.FromSeconds(exposureTimeInDevice);
			}
		}

		/// <summary>
		/// Stop exposure as soon as possible
		/// (e.g. at the end of the current exposure cycle).
		/// </summary>
		public override void CancelExposure()
		{
			this.numSpectraRemaining = 0;
			updateExposureTimeInDevice();
		}

		/// <summary>
		/// Get state of spectrometer.
		/// </summary>
		/// <param name="AvailableSpectra">Number of available spectra in internal queue.</param>
		/// <returns>Current status.</returns>
		public override SpectrStatus GetStatus(out int AvailableSpectra)
		{
			// Get System status from Device
			if (!this.IsOpen)
			{
				AvailableSpectra = 0;
				return SpectrStatus.NotConnected;
			}

			// A frame is produced only on the first poll after the exposure time has elapsed, so
			// frames never come faster than the caller polls.
			if ((numSpectraRemaining != 0) && (DateTime.Now > t1))
			{
				takeSpectrumRaw();
				if (averagingCycle(ref spd))
				{
					float[] values = spd.Values;
					// Scale data.
					if (spd.Averaging > 1)
					{
						int d = spd.Averaging;
						for (int i = 0; i < this.pixelCount; i++)
						{
							values[i] /= d;
						}
					}
					if (this.numSpectraRemaining == -1)
					{
						this.spdQueue.Clear();  // Always save one spectrum.
					}
					this.spdQueue.Enqueue(spd);
					spd = null;
					if (this.numSpectraRemaining > 0)
					{
						this.numSpectraRemaining--;
					}
					// Set new exposure time before request a new spectrum.
					updateExposureTimeInDevice();
				}
				requestSpectrumFromDevice();
			}

			AvailableSpectra = spdQueue.Count;
			if (this.numSpectraRemaining != 0)
			{
				return SpectrStatus.TakingSpectrum;
			}
			else
			{
				return SpectrStatus.Idle;
			}
		}

		protected override void takeSpectrumRaw()
		{
			int xc = 1000;
			double s2 = (100 * 100);
			int max = 300000;
			double sigma = 100;
			for (int i = 0; i < pixelCount; i++)
			{
				// Peak centred on pixel 1000 with a width of about 100 pixels and height scaled by
				// the exposure time: at 0.1 s pixel 1000 is about 30000 and pixel 1100 about
				// 11036, plus noise with a standard deviation of 100; the cast truncates toward
				// zero.
				rawspecbuffer[i] = (int)(exposureTimeInDevice * Math.Exp(-(i - xc) * (i - xc) / (s2)) * max + gaussianNoise() * sigma);
			}
		}

		/// <summary>
		/// Gaussian noise generated with the polar method.
		/// </summary>
		private double gaussianNoise()
        {
			// The polar method yields two independent standard normal values per accepted pair;
			// the second is cached here and returned on the next call.
			if (hasSpare)
			{
				hasSpare = false;
				return spare;
			}

			double u, v, s;
			do
			{
				u = rnd.NextDouble() * 2.0 - 1.0;
				v = rnd.NextDouble() * 2.0 - 1.0;
				s = u * u + v * v;
			} while ((s >= 1.0) || (s == 0));

			// Scales u and v so that both become standard normal values with mean 0 and variance
			// 1.
			s = Math.Sqrt(-2.0 * Math.Log(s) / s);
			spare = v * s;
			hasSpare = true;
			return u * s;
		}

		/// <summary>
		/// Second value from the last accepted pair; it is valid only while hasSpare is true.
		/// </summary>
		double spare;
		bool hasSpare = false;


	}
}
