/*
 * Abstract byte-level transport: derived classes open and close a connection identified by a
 * device path, write a count of bytes from a buffer and read into a buffer, with a dedicated
 * exception for transport failures.
 */
using System;

namespace DeviceClasses
{
	public abstract class CommunicationInterface
	{
		public abstract void Open();

		public abstract void Close();

		public abstract bool IsOpen { get; }

		public abstract string DevicePath { get; }

		public abstract void Write(byte[] buffer, int count);

		public abstract int Read(byte[] buffer, int count);
	}

	[Serializable]
	public class CommunicationException : Exception
	{
		public CommunicationException() { }
		public CommunicationException(string message) : base(message) { }
		public CommunicationException(string message, Exception innerException) : base(message, innerException) { }
	}

}
