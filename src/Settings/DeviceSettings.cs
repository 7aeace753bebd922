/*
 * Defines an abstract settings collection and its implementation for devices reached through
 * IPridaZoProtocol. Read asks for the item count first, then fetches types, names, units and,
 * where supported, minimum, maximum and default values, and ends by calling UpdateValues to load
 * the current values. Each request is a 32-bit command word made by OR-ing a type base (0x1000
 * times the collection type), an action code and an item index; index 0xFF asks for all items in
 * one reply. On older Q-series firmware the constructor clears capability flags, which switches
 * reads to one item at a time or skips steps. Write sends only items marked HasChanged.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceClasses
{
    /// <summary>
    /// An abstract class describing a list of device settings.
    /// </summary>
    public abstract class DeviceSettings
    {
        /// <summary>Read all the device settings (names and values) from device. </summary>
        /// <remarks>Usually effects calling UpdateValues() as well.</remarks>
        public abstract void Read();

        /// <summary>Update all settings values. </summary>
        /// <remarks>The device settings (e.g. their names) must have already been read from the device.</remarks>
        public abstract void UpdateValues();

        /// <summary>Write all modified settings values to device. </summary>
        public abstract bool Write();

        /// <summary>Write device default settings. </summary>
        public abstract void WriteDefaults();

        /// <summary>Can Min / Max / Default values be read from device. </summary>
        public abstract bool CanReadMinMaxDef { get; }

        /// <summary>Get the a settings item. </summary>
        /// <param name="index">Index of the settings item.</param>
        /// <returns></returns>
        public abstract SettingsItem this[int index] { get; }

        /// <summary>Get the a settings item. </summary>
        /// <param name="key">Name of the settings item.</param>
        /// <returns></returns>
        public abstract SettingsItem this[string key] { get; }

        /// <summary>Return the number of settings items in this collection. </summary>
        public abstract int Length { get; }
    }

    /// <summary>A general class for device settings, parameters or even conventional device settings for PridaZo devices</summary>
    public class PridaZoDeviceSettings : DeviceSettings
    {
        /// <summary>
        /// Null until Read runs, and Length and both indexers depend on it.
        /// </summary>
        SettingsItem[] items;
        IPridaZoProtocol device;
        DeviceSettingsType type;
        int commandType;
        /// <summary>
        /// Capability flags. All start true, and only the constructor clears them.
        /// </summary>
        bool canReadMinMaxDef = true, canDoDeviceReset = true, canReadAllAtOnce = true;

        /// <summary>Creates new settings object for a purticular device and collection type </summary>
        /// <param name="Device">The device.</param>
        /// <param name="Type">Type of data collection.</param>
        public PridaZoDeviceSettings(IPridaZoProtocol Device, DeviceSettingsType Type)
        {
            device = Device;
            type = Type;
            // For example, a collection type whose value is 1 gives 0x1000, so reading the name of
            // item 3 uses 0x1000 | 0x0900 | 3 = 0x1903.
            commandType = 0x1000 * (int)type;
            if (type == DeviceSettingsType.MeasuredValues)
                canReadMinMaxDef = false;

            //Eventually do not use newer features on older devices
            if (Device.GetType() == typeof(QseriesSpectrometer))
            {
                Version dver = ((PridaZoSpectrometer)Device).SoftwareVersion;
                if (dver < new Version(4, 0, 0, 0) && type != DeviceSettingsType.Parameters)
                    canReadMinMaxDef = false;
                if (dver < new Version(4, 0, 0, 0))
                    canDoDeviceReset = false;
                if (dver < new Version(4, 0, 5, 0))
                    canReadAllAtOnce = false;
            }
        }

        /// <summary>
        /// Reads device settings (names and values) from the device.
        /// </summary>
        public override void Read()
        {
            // The count query with action 0xF00 must come first, because items is sized from it
            // and the helpers below size their arrays from Length.
            int n = device.ReadInt(commandType | 0xF00);
            items = new SettingsItem[n];

            int[] types = ReadAllIntegersAtOnce(0x0800);
            string[] names = ReadAllStringsAtOnce(0x0900);
            string[] units = ReadAllStringsAtOnce(0x0A00);

            for (int i = 0; i < n; i++)
            {
                items[i] = new SettingsItem();
                items[i].Name = names[i];
                items[i].Unit = units[i];
                items[i].Type = types[i];
                // Unit texts from the device are normalised here: both temperature spellings
                // become °C, and hex items with no unit get "hex".
                if (items[i].Unit == "degreeC" || items[i].Unit == "degC")
                    items[i].Unit = "°C"; // convert string
                if (items[i].Type == (int)SettingsDataType.Hex && items[i].Unit == "")
                    items[i].Unit = "hex"; // enforce unit for hex types
                if (type == DeviceSettingsType.DeviceProperties && items[i].Name == "SoftwareVersion")
                    items[i].IsReadOnly = true;
            }
            if (canReadMinMaxDef)
            {
                int[] minimums = ReadAllIntegersAtOnce(0x0200);
                int[] maximums = ReadAllIntegersAtOnce(0x0300);
                int[] defaults = ReadAllIntegersAtOnce(0x0400);

                // Limits are applied only to non-string items. The fallback branch below marks
                // every item, strings included.
                for (int i = 0; i < n; i++)
                    if (items[i].Type != (int)SettingsDataType.String)
                        items[i].SetMinMaxDefFromFourBytes(minimums[i], maximums[i], defaults[i]);
            }
            else // the limits cannot be read: minimum 1 and maximum 0 mark that there is no limit
            {
                for (int i = 0; i < n; i++)
                    items[i].SetMinMaxDefFromFourBytes(1, 0, 0);
            }
            // Values are loaded last, once types are known, because UpdateValues parses each value
            // according to its Type.
            UpdateValues();
        }

        public override void UpdateValues()
        {
            // A single request with index 0xFF returns a 4-byte header followed by every value in
            // item order: four bytes read with BitConverter for numbers, and null-terminated ASCII
            // for strings.
            if (canReadAllAtOnce)
            {
                try
                {
                    int cmd = commandType | 0x00FF;
                    byte[] buf = new byte[0x1000];
                    int n = device.SendReceiveMessage(BitConverter.GetBytes(cmd), buf);
                    // Example: an integer item followed by the string "ab" moves pos from 4 to 8,
                    // then to 11 (two characters plus the terminator), so the reply length n must
                    // be 11.
                    int pos = 4;
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (items[i].Type == (int)SettingsDataType.String)
                        {
                            int j = Array.IndexOf(buf, (byte)0, pos);
                            // A missing terminator makes the string run to the end of buf.
                            if (j < 0)
                                j = buf.Length;
                            items[i].Value = Encoding.ASCII.GetString(buf, pos, j - pos);
                            pos = j + 1;
                        }
                        else
                        {
                            items[i].SetValueFromFourByte(BitConverter.ToInt32(buf, pos));
                            pos += 4;
                        }
                        items[i].HasChanged = false;
                    }
                    // A length mismatch or any parse failure ends up in the catch below.
                    if (n != pos)
                        throw new Exception("Unexpected length of reply from device.");
                }
                catch (Exception)
                {
                    // On any failure in bulk mode every value becomes "?", not only the item that
                    // failed.
                    for (int i = 0; i < items.Length; i++)
                        items[i].Value = "?";
                }
            }
            else
            {
                for (int i = 0; i < items.Length; i++)
                {
                    // In per-item mode, item 2 of measured values is never read for a device named
                    // Qmini, so it keeps its previous value and HasChanged flag.
                    if (i == 2 && type == DeviceSettingsType.MeasuredValues && (device as Device).DeviceName == "Qmini")
                        continue;
                    // Per-item reads fail independently, and only the failing item becomes "?".
                    try
                    {
                        // The command here is the type base OR-ed with the index, with action 0.
                        if (items[i].Type == (int)SettingsDataType.String)
                            items[i].Value = device.ReadString(commandType | 0 | i);
                        else
                            items[i].SetValueFromFourByte(device.ReadInt(commandType | 0 | i));
                    }
                    catch (Exception)
                    {
                        items[i].Value = "?";
                    }
                    items[i].HasChanged = false;
                }
            }
        }

        private string[] ReadAllStringsAtOnce(int actionCode)
        {
            // The array is sized from Length, so items must already be allocated. Exceptions here
            // are not caught and propagate out of Read.
            string[] ret = new string[Length];
            if (canReadAllAtOnce)
            {
                // Index 0xFF requests all items; for example, names in a collection with base
                // 0x1000 use 0x19FF.
                int cmd = commandType | actionCode | 0x00FF;
                byte[] buf = new byte[0x1000];
                int n = device.SendReceiveMessage(BitConverter.GetBytes(cmd), buf);
                int pos = 4;
                for (int i = 0; i < items.Length; i++)
                {
                    int j = Array.IndexOf(buf, (byte)0, pos);
                    if (j < 0)
                        j = buf.Length;
                    ret[i] = Encoding.ASCII.GetString(buf, pos, j - pos);
                    pos = j + 1;
                }
                // n is the byte count of the reply, and it must equal the header plus all strings
                // and their terminators.
                if (n != pos)
                    throw new Exception("Unexpected length of reply from device.");
            }
            else
            {
                for (int i = 0; i < items.Length; i++)
                    ret[i] = device.ReadString(commandType | actionCode | i);
            }
            return ret;
        }

        private int[] ReadAllIntegersAtOnce(int actionCode)
        {
            // Each value takes four bytes after the 4-byte header, so for 10 items the reply must
            // be 44 bytes.
            int[] ret = new int[Length];
            if (canReadAllAtOnce)
            {
                int cmd = commandType | actionCode | 0x00FF;
                byte[] buf = new byte[0x1000];
                int n = device.SendReceiveMessage(BitConverter.GetBytes(cmd), buf);
                int pos = 4;
                for (int i = 0; i < items.Length; i++)
                {
                    ret[i] = BitConverter.ToInt32(buf, pos);
                    pos += 4;
                }
                if (n != pos)
                    throw new Exception("Unexpected length of reply from device.");
            }
            else
            {
                for (int i = 0; i < items.Length; i++)
                    ret[i] = device.ReadInt(commandType | actionCode | i);
            }
            return ret;
        }


        public override bool Write()
        {
            // Measured values cannot be written.
            if (type == DeviceSettingsType.MeasuredValues)
                throw new NotSupportedException();
            bool ch = false;
            // Items are sent one at a time. If a send throws, items already sent are cleared while
            // later ones stay marked as changed.
            for (int i = 0; i < items.Length; i++)
                if (items[i].HasChanged)
                {
                    // Action 0x0100 is the write form of the per-item command; for example, 0x1103
                    // writes item 3 of a base-0x1000 collection.
                    int cmd = commandType | 0x0100 | i;
                    byte[] msg;
                    byte[] buf = new byte[4];
                    // Parameter messages are 8 bytes, the command and then the four-byte value,
                    // with no passcode.
                    if (type == DeviceSettingsType.Parameters)
                    {
                        msg = new byte[8];
                        Buffer.BlockCopy(BitConverter.GetBytes(items[i].ValueAsFourBytes), 0, msg, 4, 4);
                    }
                    else // conventional device settings
                    {
                        if (items[i].Type == (int)SettingsDataType.String)
                        {
                            string s = items[i].Value;
                            // Strings are cut to 32 characters and end with a zero byte. "abc"
                            // gives a 12-byte message: command, passcode, three characters,
                            // terminator.
                            if (s.Length > 32) s = s.Substring(0, 32);
                            msg = new byte[9 + s.Length];
                            Buffer.BlockCopy(Encoding.ASCII.GetBytes(s), 0, msg, 8, s.Length);
                            msg[msg.Length - 1] = 0;
                        }
                        else
                        {
                            // Numeric messages are 12 bytes: command, passcode, value.
                            msg = new byte[12];
                            Buffer.BlockCopy(BitConverter.GetBytes(items[i].ValueAsFourBytes), 0, msg, 8, 4);
                        }
                        Buffer.BlockCopy(BitConverter.GetBytes(Passcode), 0, msg, 4, 4);
                    }
                    Buffer.BlockCopy(BitConverter.GetBytes(cmd), 0, msg, 0, 4);

                    device.SendReceiveMessage(msg, buf);
                    ch = true;
                    items[i].HasChanged = false;
                }
            // The device is reopened through Open only if a parameter was actually written and the
            // device is a Device.
            if (type == DeviceSettingsType.Parameters & ch)
                (device as Device)?.Open();
            return ch;
        }

        /// <summary>Passcode enables writing of protected settings </summary>
        /// <remarks>Passcode for write access may be changed on new firmware. Value of the device setting 'Access' must be 0x61\0x42 for protected access.</remarks>
        public uint Passcode { get; set; } = 0;

        public void DeviceReset()
        {
            // Command 0x2 asks the device to reset. The connection is then closed and the thread
            // waits 100 ms. On non-PridaZo Q-series devices, SendReceiveMessage also closes the
            // interface itself after this command succeeds.
            if (canDoDeviceReset)
            {
                device.SendReceiveMessage(BitConverter.GetBytes(0x2), new byte[4]);
                device.Close();
                Thread.Sleep(100);
            }
            else
            {
                // Firmware without reset support gets a close and reopen instead, and only when
                // the device is a Device.
                if (device is Device)
                {
                    ((Device)device).Close();
                    ((Device)device).Open();
                }
            }
        }

        public override void WriteDefaults()
        {
            if (type != DeviceSettingsType.Parameters)
                throw new NotImplementedException();
            // Command 0x3 carries no type base or index. After it the device is reopened if it is
            // a Device.
            int cmd = 0x3;
            byte[] buf = new byte[4];
            device.SendReceiveMessage(BitConverter.GetBytes(cmd), buf);
            (device as Device)?.Open();
        }

        public override bool CanReadMinMaxDef => canReadMinMaxDef;

        public override SettingsItem this[int index] => items[index];

        public override SettingsItem this[string key]
        {
            get
            {
                // A linear, case-sensitive search that returns the first item with that name, or
                // null when none matches.
                foreach (SettingsItem i in items)
                    if (i.Name == key)
                        return i;
                return null;
            }
        }

        public override int Length => items.Length;
    }
}
