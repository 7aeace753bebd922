/*
 * Wraps a WinUSB interface with DFU helpers: the packed interface class and subclass, the device
 * release number, string descriptor lookup, and a control transfer that reports bytes sent without
 * failing.
 */
using System;

namespace DeviceClasses
{
    class DfuUsbInterface : WinUsbInterface
    {
        public DfuUsbInterface(string devicePath) : base(devicePath)
        {
        }

        public int InterfaceClass {
            get
            {
                // Class fills the high byte and subclass the low byte; class 0xFE with subclass
                // 0x01 gives 0xFE01.
                return interfaceDesc.bInterfaceClass * 256 + interfaceDesc.bInterfaceSubClass;
            }
        }

        public int DeviceReleaseNumber
        {
            get
            {
                return deviceDesc.bcdDevice;
            }
        }

        public string StringDescriptor(byte index)
        {
            return GetStringDescriptor(index);
        }

        // Like regular control transfer, but don't throw an exception if transfer failed.
        // Used when sending transfers that automatically returns to dfuIdle.
        public int ControlTransferIgnoreErrors(byte RequestType, byte Request, ushort Value, ushort Index, ushort Length, ref byte[] Data)
        {
            WINUSB_SETUP_PACKET setup = new WINUSB_SETUP_PACKET();
            setup.RequestType = RequestType;
            setup.Request = Request;
            setup.Value = Value;
            setup.Index = Index;
            setup.Length = Length;
            uint cbSent = 0;
            // The call's result is not checked, so the caller sees only cbSent, which stays 0
            // unless the transfer sets it.
            WinUsb_ControlTransfer(winUsbHandle, setup, Data, Length, ref cbSent, System.IntPtr.Zero);
            return (int)cbSent;
        }
    }
}
