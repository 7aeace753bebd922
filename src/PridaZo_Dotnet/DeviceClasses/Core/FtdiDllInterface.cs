using System;
using System.Runtime.InteropServices;

namespace DeviceClasses
{
	/// <summary>
	/// Access to an FTDI USB chip through FTDI's D2XX driver (ftd2xx.dll).
	/// </summary>
	public class FtdiDllInterface
	{
		/// <summary>
		/// One device as the D2XX driver lists it (FT_DEVICE_LIST_INFO_NODE).
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct DeviceInfo
		{
			public uint Flags;
			public uint Type;
			public uint ID;
			public uint LocId;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string SerialNumber;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string Description;
			public IntPtr ftHandle;
		}

		string serialNumber;
		IntPtr handle = IntPtr.Zero;

		/// <summary>
		/// Returns the FTDI devices connected to this computer.
		/// </summary>
		public static DeviceInfo[] GetDeviceList()
		{
			uint numDevices;
			check(FT_CreateDeviceInfoList(out numDevices));
			DeviceInfo[] devices = new DeviceInfo[numDevices];
			if (numDevices > 0)
				check(FT_GetDeviceInfoList(devices, ref numDevices));
			return devices;
		}

		public FtdiDllInterface(string serialNumber)
		{
			this.serialNumber = serialNumber;
		}

		public void Open()
		{
			check(FT_OpenEx(serialNumber, FT_OPEN_BY_SERIAL_NUMBER, out handle));
		}

		public void Close()
		{
			if (handle != IntPtr.Zero)
			{
				FT_Close(handle);
				handle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Returns the number of the virtual COM port that the driver assigned to the opened device.
		/// </summary>
		public int GetCOMPortNumber()
		{
			int portNumber;
			check(FT_GetComPortNumber(handle, out portNumber));
			return portNumber;
		}

		private static void check(uint status)
		{
			if (status != 0)
				throw new CommunicationException("FTDI driver error " + status + ".");
		}

		const uint FT_OPEN_BY_SERIAL_NUMBER = 1;

		[DllImport("ftd2xx.dll")]
		static extern uint FT_CreateDeviceInfoList(out uint lpdwNumDevs);

		[DllImport("ftd2xx.dll")]
		static extern uint FT_GetDeviceInfoList([Out] DeviceInfo[] pDest, ref uint lpdwNumDevs);

		[DllImport("ftd2xx.dll")]
		static extern uint FT_OpenEx([MarshalAs(UnmanagedType.LPStr)] string pArg1, uint Flags, out IntPtr pHandle);

		[DllImport("ftd2xx.dll")]
		static extern uint FT_Close(IntPtr ftHandle);

		[DllImport("ftd2xx.dll")]
		static extern uint FT_GetComPortNumber(IntPtr ftHandle, out int lpdwComPortNumber);
	}
}
