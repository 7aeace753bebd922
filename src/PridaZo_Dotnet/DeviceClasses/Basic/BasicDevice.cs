/*
 * Wraps one communication port and runs a simple request/reply protocol over it. The constructor
 * picks the transport from the path: a path starting with "COM" gets a serial interface, and any
 * other path gets a WinUSB interface whose manufacturer, product and serial number are copied at
 * construction. Every command begins with a 2-byte little-endian command code and two zero bytes,
 * optionally followed by a 4-byte value. SendReceiveMessage writes the request, reads the reply
 * and checks its 4-byte status at offset 0. ReadString, ReadInt and WriteInt build on it and share
 * replyBuffer, so the port must be opened first.
 */
using System;
namespace DeviceClasses
{
	public class BasicDevice : Device, IPridaZoProtocol
	{
		CommunicationInterface port = null;

		string deviceName = "";
		string manufacturer = "";
		string serialNumber = "";

		/// <summary>
		/// Shared reply buffer for ReadString, ReadInt and WriteInt; its length caps how many bytes
		/// one Read may return, and after each call it holds the last reply, status header
		/// included.
		/// </summary>
		public byte[] replyBuffer = new byte[20000];

		public BasicDevice(string devicePath)
		{
			// Only a "COM" prefix selects the serial interface; any other path, including an empty
			// one, goes to WinUsbInterface. The serial branch leaves manufacturer and serialNumber
			// empty.
			if (devicePath.StartsWith("COM"))
			{
				port = new PridaZoUartInterface(devicePath);
				deviceName = "Device on " + port.DevicePath;
			}
			else
			{
				port = new WinUsbInterface(devicePath);
				manufacturer = ((WinUsbInterface)port).Manufacturer;
				deviceName = ((WinUsbInterface)port).Product;
				serialNumber = ((WinUsbInterface)port).SerialNumber;
			}
		}

		public BasicDevice(string devicePath, int baudRate)
			: this(devicePath)
		{
			// Runs after the chained constructor has created the port, so the baud rate is applied
			// only to serial ports and is ignored for USB paths.
			if (port is PridaZoUartInterface)
				((PridaZoUartInterface)port).BaudRate = baudRate;
		}

		public override void Open()
		{
			// Closing first means port.Open is never called on a port that is already open.
			if (IsOpen)
				Close();
			port.Open();
		}

		public override void Close()
		{
			port.Close();
		}

		public override bool IsOpen { get { return port.IsOpen; } }

		public override string DevicePath { get { return port.DevicePath; } }
		public override string DeviceName { get { return deviceName; } }
		public override string Manufacturer { get { return manufacturer; } }
		public override string SerialNumber { get { return serialNumber; } }

		public override string ToString()
		{
			return deviceName + " (s/n: " + serialNumber + ")";
		}


		/// <summary>
		/// Does one Write of the whole message and one Read of up to replyBuffer.Length bytes. The
		/// reply starts with a 4-byte status read with BitConverter, and the returned count
		/// includes these 4 header bytes. Throws if the port is closed, if the reply is shorter
		/// than 4 bytes, or if the status is nonzero.
		/// </summary>
		public int SendReceiveMessage(byte[] sendMessge, byte[] replyBuffer)
		{
			if (port == null || !port.IsOpen)
				throw new Exception("Interface is closed.");

			port.Write(sendMessge, sendMessge.Length);

			int readBytes = port.Read(replyBuffer, replyBuffer.Length);

			if (readBytes < 4)
				throw new Exception("Not enough bytes received.");
			int status = BitConverter.ToInt32(replyBuffer, 0);

			if (status != 0)
				throw new Exception("Error code " + status + " received.");

			return readBytes;
		}

		public string ReadString(int commandCode)
		{
			// Only the low 16 bits of the command code are sent; for example, code 0x0102 becomes
			// {0x02, 0x01, 0, 0}.
			int count = SendReceiveMessage(new byte[] { (byte)commandCode, (byte)(commandCode >> 8), 0, 0 }, replyBuffer);
			// Looks for a zero terminator only inside the received payload (offset 4 to count). If
			// there is none, the whole payload is used. For example, count 10 with a zero at index
			// 8 yields 4 characters.
			int end = Array.IndexOf(replyBuffer, (byte)0, 4, count - 4);
			if (end < 0)
				end = count;

			return System.Text.Encoding.ASCII.GetString(replyBuffer, 4, end - 4);

		}

		public int ReadInt(int commandCode)
		{
			SendReceiveMessage(new byte[] { (byte)commandCode, (byte)(commandCode >> 8), 0, 0 }, replyBuffer);
			// The value comes from bytes 4 to 7 of the shared buffer, decoded by BitConverter.
			return BitConverter.ToInt32(replyBuffer, 4);
		}

		public void WriteInt(int commandCode, int value)
		{
			// Layout is the code's low byte, its high byte, two zero bytes, then the value in
			// little-endian order; for example, 0x12345678 is sent as 78 56 34 12. The reply's
			// status is checked and its payload is ignored.
			var msg = new byte[8];
			msg[0] = (byte)commandCode;
			msg[1] = (byte)(commandCode >> 8);
			msg[2] = msg[3] = 0;

			msg[4] = (byte)(value);
			msg[5] = (byte)(value >> 8);
			msg[6] = (byte)(value >> 16);
			msg[7] = (byte)(value >> 24);

			SendReceiveMessage(msg, replyBuffer);
		}
	}
}
