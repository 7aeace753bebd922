using System;
using System.Collections.Generic;
using System.IO;

namespace DeviceClasses
{
    public class PridaZoFirmwareUpdate : Device
    {
        /// <summary>
        /// Device interface GUID, defined in BootLoader.inf file.
        /// </summary>
        static Guid DeviceInterfaceGuid = new Guid("{01105872-BF45-43BE-8B67-3C0F2B8CF0D9}");
        DfuUsbInterface usb;
        ushort transferSize;
        ushort iface;
        byte[] buffer;

        /// <summary>
        /// Discovers all systems of this type available on the bus.
        /// </summary>
        /// <returns>An array of device instances available.</returns>
        public static PridaZoFirmwareUpdate[] FindDevices()
        {
            List<PridaZoFirmwareUpdate> Devices = new List<PridaZoFirmwareUpdate>();
            
            foreach (var Path in WinUsbInterface.FindInterfaces(DeviceInterfaceGuid))
            {
                Devices.Add(new PridaZoFirmwareUpdate(Path));
            }

            return Devices.ToArray();
        }

        /// <summary>
        /// Initializes an interface to a system with the provided unique device
        /// interface path.
        /// </summary>
        /// <param name="devicePath">The unique path for the device.</param>
        public PridaZoFirmwareUpdate(string devicePath)
        {
            usb = new DfuUsbInterface(devicePath);
        }

        enum DfuClassRequestType : int
        {
            DFU_DETACH = 0b00100001,
            DFU_DNLOAD = 0b00100001,
            DFU_UPLOAD = 0b10100001,
            DFU_GETSTATUS = 0b10100001,
            DFU_CLRSTATUS = 0b00100001,
            DFU_GETSTATE = 0b10100001,
            DFU_ABORT = 0b00100001,
        }

        enum DfuClassRequest : int
        {
            DFU_DETACH = 0,
            DFU_DNLOAD = 1,
            DFU_UPLOAD = 2,
            DFU_GETSTATUS = 3,
            DFU_CLRSTATUS = 4,
            DFU_GETSTATE = 5,
            DFU_ABORT = 6,
        }

        enum DfuDeviceState : int
        {
            appIDLE = 0,
            appDETACH = 1,
            dfuIDLE = 2,
            dfuDNLOAD_SYNC = 3,
            dfuDNBUSY = 4,
            dfuDNLOAD_IDLE = 5,
            dfuMANIFEST_SYNC = 6,
            dfuMANIFEST = 7,
            dfuMANIFEST_WAIT_RESET = 8,
            dfuUPLOAD_IDLE = 9,
            dfuERROR = 10,
        }

        enum DfuDeviceStatus : int
        {
            OK = 0,
            errTARGET = 1,
            errFILE = 2,
            errWRITE = 3,
            errERASE = 4,
            errCHECK_ERASED = 5,
            errPROG = 6,
            errVERIFY = 7,
            errADDRESS = 8,
            errNOTDONE = 9,
            errFIRMWARE = 10,
            errVENDOR = 11,
            errUSBR = 12,
            errPOR = 13,
            errUNKNOWN = 14,
            errSTALLEDPKT = 15
        }

        public override void Open()
        {
            usb.Open();

            // Ensure that the interface is an application-specific DFU interface.
            if (usb.InterfaceClass != 0xFE01)
                throw new Exception("USB device class is not DFU.");

            transferSize = 1024;
            this.buffer = new byte[transferSize];

            WaitForIdle();
        }

        public override void Close()
        {
            usb.Close();
        }

        /// <summary>
        /// Gets whether or not the device is currently open.
        /// </summary>
        /// <value>True if the device is currently open.</value>
        public override bool IsOpen { get { return usb.IsOpen; } }

        /// <summary>
        /// Gets the device path for this system.
        /// </summary>
        /// <value>The string device path for this system.</value>
        public override string DevicePath { get { return usb.DevicePath; } }

        /// <summary>
        /// Gets the device name for this system.
        /// </summary>
        /// <value>The device name for this system.</value>
        public override string DeviceName { get { return usb.Product; } }

        /// <summary>
        /// Gets the manufacturer for this system.
        /// </summary>
        /// <value>The device manufacturer for this system.</value>
        public override string Manufacturer { get { return usb.Manufacturer; } }

        /// <summary>
        /// Gets the device serial number for this system.
        /// </summary>
        /// <value>The device serial number for this system.</value>
        public override string SerialNumber { get { return usb.SerialNumber; } }

        /// <summary>
        /// Gets the software version for this system.
        /// </summary>
        /// <value>The software version for this system.</value>
        public virtual string SoftwareVersion
        {
            get
            {
                return usb.DeviceReleaseNumber.ToString("X4");
            }
        }

        /// <summary>
		/// Gets a string representation of the device, including its name
		/// and serial number.
		/// </summary>
		/// <returns>A string representation of the device.</returns>
		public override string ToString()
        {
            return DeviceName + " (s/n: " + SerialNumber + ")";
        }

        /// <summary>
        /// Reads back the firmware memory from the device.
        /// </summary>
        /// <param name="Address">The start address to read from.</param>
        /// <param name="NumBytes">The number of bytes to read.</param>
        /// <returns>The bytes read, padded to a whole number of transfers.</returns>
        public byte[] ReadFirmware(uint Address, int NumBytes)
        {
            ResetState();
            SetAddressPointer(Address);
            ResetState();

            // The actual number of bytes to read must be divisible by the transfer
            // size. Copy to a new buffer and return the result.
            int NumTransfers = NumBytes / transferSize;
            if ((NumBytes % transferSize) != 0)
                NumTransfers++;

            byte[] br = new byte[transferSize * NumTransfers];
            for (int i = 0; i < NumTransfers; i++)
            {
                usb.ControlTransfer((byte)DfuClassRequestType.DFU_UPLOAD, (byte)DfuClassRequest.DFU_UPLOAD, (ushort)(i + 2), this.iface, transferSize, ref this.buffer);
                Buffer.BlockCopy(this.buffer, 0, br, transferSize * i, transferSize);
            }
            WaitForIdle();

            System.IO.File.WriteAllBytes(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\readfw.bin", br);

            return br;
        }

        /// <summary>
        /// Erases flash memory
        /// </summary>
        public void MassErase()
        {
            ResetState();

            // Send mass erase command.
            this.buffer[0] = 0x41;
            usb.ControlTransfer((byte)DfuClassRequestType.DFU_DNLOAD, (byte)DfuClassRequest.DFU_DNLOAD, 0, this.iface, 1, ref this.buffer);

            // Check state. We may get stalled packet error right away. Ignore it.
            usb.ControlTransferIgnoreErrors((byte)DfuClassRequestType.DFU_GETSTATUS, (byte)DfuClassRequest.DFU_GETSTATUS, 0, this.iface, 6, ref this.buffer);

            WaitForIdle();
        }

        public void WriteFirmware(uint Address, byte[] Firmware)
        {
            ResetState();
            SetAddressPointer(Address);
            WaitForIdle();

            // Transfer data in blocks, first block index 2.
            int TransferNumber = 0;
            int BytesThisTransfer = transferSize;

            do
            {
                // Figure out how many bytes to actually transfer from file buffer.
                int NextByteToTransfer = TransferNumber * transferSize;
                
                if (BytesThisTransfer > (Firmware.Length - NextByteToTransfer))
                {
                    BytesThisTransfer = (Firmware.Length - NextByteToTransfer);
                    for (int j = BytesThisTransfer; j < transferSize; j++)
                        this.buffer[j] = 0;
                }

                // Copy bytes to be transferred into local buffer.
                Buffer.BlockCopy(Firmware, NextByteToTransfer, this.buffer, 0, BytesThisTransfer);

                // Write it to the device.
                usb.ControlTransfer((byte)DfuClassRequestType.DFU_DNLOAD, (byte)DfuClassRequest.DFU_DNLOAD, (ushort)(TransferNumber + 2), this.iface, transferSize, ref this.buffer);
                WaitForIdle();

                TransferNumber++;
            } while (BytesThisTransfer == transferSize && TransferNumber * transferSize < Firmware.Length);
        }

        /// <summary>
        /// Reset to application
        /// </summary>
        public void JumpToApplication()
        {
            ResetState();

            usb.ControlTransfer((byte)DfuClassRequestType.DFU_DNLOAD, (byte)DfuClassRequest.DFU_DNLOAD, 0, this.iface, 0, ref this.buffer);

            // Call NoDataControlRequest. It stalls, which throws exception. Ignore it.
            usb.ControlTransferIgnoreErrors((byte)DfuClassRequestType.DFU_GETSTATUS, (byte)DfuClassRequest.DFU_GETSTATUS, 0, this.iface, 6, ref this.buffer);

            usb.Close();
        }

        public int CheckState()
        {
            usb.ControlTransfer((byte)DfuClassRequestType.DFU_GETSTATUS, (byte)DfuClassRequest.DFU_GETSTATUS, 0, this.iface, 6, ref this.buffer);

            int Status = this.buffer[0];
            int PollTimeout = this.buffer[1] | (this.buffer[2] << 8) | (this.buffer[3] << 16);
            int State = this.buffer[4];
            int IString = this.buffer[5];

            // Clear error if in error state.
            if (Status != (int)DfuDeviceStatus.OK)
            {
                // Bring to IDLE state.
                usb.ControlTransfer((byte)DfuClassRequestType.DFU_CLRSTATUS, (byte)DfuClassRequest.DFU_CLRSTATUS, 0, this.iface, 0, ref this.buffer);
                throw new Exception("Error " + ((DfuDeviceStatus)Status).ToString() + " reported from device.");
            }

            return State;
        }

        /// <summary>
        /// Wait for the device to complete its currently executing command.
        /// </summary>
        /// <exception cref="System.Exception">DFU error or timeout.</exception>
        private void WaitForIdle()
        {
            int State;
            DateTime Timeout = DateTime.Now + TimeSpan.FromSeconds(4);

            // Issue get_Status request until it goes back into a known (idle) state.
            // DFU transfers are not done until the state machine returns to an idle state!
            // if state reported is dfuDNLOAD_SYNC, we must follow up with a GET_STATUS
            // request. When state finally goes to dfuDNLOAD_IDLE we can continue with a new
            // download request. if state is dfuMANIFEST, the device will eventually go
            // to dfuIDLE or communicate the error by going to dfuError.
            do
            {
                State = CheckState();

                if (DateTime.Now > Timeout)
                    throw new Exception("Timout while waiting for device to finish operation.");
            } while (State != (int)DfuDeviceState.dfuIDLE
            && State != (int)DfuDeviceState.dfuDNLOAD_IDLE && State != (int)DfuDeviceState.dfuUPLOAD_IDLE);
        }

        private void SetAddressPointer(uint pointer)
        {
            this.buffer[0] = 0x21;
            this.buffer[1] = (byte)pointer;
            this.buffer[2] = (byte)(pointer >> 8);
            this.buffer[3] = (byte)(pointer >> 16);
            this.buffer[4] = (byte)(pointer >> 24);
            usb.ControlTransfer((byte)DfuClassRequestType.DFU_DNLOAD, (byte)DfuClassRequest.DFU_DNLOAD, 0, this.iface, 5, ref this.buffer);
            WaitForIdle();
        }

        private void ResetState()
        {
            usb.ControlTransfer((byte)DfuClassRequestType.DFU_ABORT, (byte)DfuClassRequest.DFU_ABORT, 0, this.iface, 0, ref this.buffer);
        }
    }
}
