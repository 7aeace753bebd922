/*
 * Abstract device base that defines open/close, identity properties and equality. Two devices are
 * equal when their ToString texts match, and GetHashCode hashes the same text, so equality and
 * hashing agree. Subclasses change identity by overriding ToString.
 */
namespace DeviceClasses
{
	public abstract class Device
	{
		public abstract void Open();

		public abstract void Close();

		public abstract bool IsOpen { get; }

		public abstract string DevicePath { get; }

		public abstract string DeviceName { get; }
		public abstract string Manufacturer { get; }
		public abstract string SerialNumber { get; }

		public override string ToString()
		{
			return DeviceName;
		}

		/// <summary>
		/// True when both references are the same, including both null; false for a null left side;
		/// otherwise Equals decides. The != operator mirrors this.
		/// </summary>
		public static bool operator ==(Device obj1, Device obj2)
		{
			if ((object)obj1 == (object)obj2)
				return true;
			if ((object)obj1 == null)
				return false;
			return obj1.Equals(obj2);
		}
		public static bool operator !=(Device obj1, Device obj2)
		{
			if ((object)obj1 == (object)obj2)
				return false;
			if ((object)obj1 == null)
				return true;
			return (!obj1.Equals(obj2));
		}

		public override bool Equals(object obj)
		{
			Device objDev = obj as Device;
			if ((object)objDev == null)
				return false;
			// obj is typed object, so this is reference comparison rather than the Device
			// operator, which avoids recursion.
			if (this == obj)
				return true;
			// Devices of different subclasses count as equal when their text matches.
			return (objDev.ToString() == ToString());
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

	}
}
