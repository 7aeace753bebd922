using System;

namespace DeviceClasses
{
	/// <summary>
	/// Class to access VISA devices as defined in the USBTMC specification.
	/// </summary>
	public class UsbtmcInterface : WinUsbInterface, IUsbInterface
	{
		/// <summary>
		/// A device interface to search for unique ID.
		/// </summary>
		// {6FBAF928-E1B2-4185-919D-757C284FCE65}
		static Guid deviceInterfaceGuid = new Guid(0x6fbaf928, 0xe1b2, 0x4185, 0x91, 0x9d, 0x75, 0x7c, 0x28, 0x4f, 0xce, 0x65);

		public static string[] FindInterfaces()
		{
			// Returns the device paths of every interface registered under the USBTMC interface
			// GUID above.
			return WinUsbInterface.FindInterfaces(deviceInterfaceGuid);
		}

		public UsbtmcInterface(string devicePath) : base(devicePath)
		{
		}

		public override void Open()
		{
			base.Open();
		}

		public override void Write(byte[] buffer, int count)
		{
			uint length;
			if (!WinUsb_WritePipe(winUsbHandle, outPipe, buffer, (uint)count, out length, IntPtr.Zero))
			{
				throw new CommunicationException("USB write failed.");
			}
		}

		public override int Read(byte[] buffer, int count)
		{
			uint length;
			if (!WinUsb_ReadPipe(winUsbHandle, inPipe, buffer, (uint)count, out length, IntPtr.Zero))
			{
				throw new CommunicationException("USB read failed.");
			}
			// WinUSB reports the number of bytes actually transferred, which can be fewer than
			// count.
			return (int)length;
		}

	}
}
