using System;

namespace DeviceClasses
{
	/// <summary>
	/// An FTDI USB chip bound to the WinUSB driver. The chip starts every bulk-in packet with two modem status bytes, which Read drops.
	/// </summary>
	public class FtdiWinUsbInterface : WinUsbInterface
	{
		/// <summary>
		/// A device interface to search for unique ID.
		/// </summary>
		// {6F04880B-7BDA-4684-83FE-D00EEAE11947}
		static Guid deviceInterfaceGuid = new Guid(0x6f04880b, 0x7bda, 0x4684, 0x83, 0xfe, 0xd0, 0x0e, 0xea, 0xe1, 0x19, 0x47);

		public static string[] FindInterfaces()
		{
			return WinUsbInterface.FindInterfaces(deviceInterfaceGuid);
		}

		public FtdiWinUsbInterface(string devicePath) : base(devicePath)
		{
		}

		public override int Read(byte[] buffer, int count)
		{
			byte[] packets = new byte[(count / (inPipePacketSize - 2) + 1) * inPipePacketSize];
			int received = base.Read(packets, packets.Length);
			int length = 0;
			for (int p = 0; p + 2 < received && length < count; p += inPipePacketSize)
			{
				int n = Math.Min(Math.Min(inPipePacketSize, received - p) - 2, count - length);
				Array.Copy(packets, p + 2, buffer, length, n);
				length += n;
			}
			return length;
		}
	}
}
