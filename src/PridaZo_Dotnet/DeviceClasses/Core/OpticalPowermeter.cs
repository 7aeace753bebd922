/*
 * Abstract optical power meter: a power reading plus a settable wavelength with reported bounds.
 */
namespace DeviceClasses
{
	public abstract class OpticalPowermeter : Device
	{
		public abstract float Power { get; }

		public abstract float Wavelength { get; set; }
		public abstract float MinWavelength { get; }
		public abstract float MaxWavelength { get; }
	}
}
