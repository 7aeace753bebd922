/*
 * Abstract spectrometer that also reports a temperature; it exposes exposure time and averaging
 * settings with limits, exposure start and cancel, status polling and spectrum retrieval. Its
 * parameterless overloads forward to the abstract versions.
 */
namespace DeviceClasses
{
	public abstract class Spectrometer : Device, IThermometer
	{
		public abstract int PixelCount { get; }

		public abstract float[] Wavelengths { get; }

		public abstract float ExposureTime { get; set; }
		public abstract float MinExposureTime { get; }
		public abstract float MaxExposureTime { get; }

		public abstract int Averaging { get; set; }

		public abstract int MaxAveraging { get; }


		public virtual void StartExposure()
		{
			// Defaults to requesting a single spectrum.
			StartExposure(1);
		}
		public abstract void StartExposure(int NumSpectra);


		public abstract void CancelExposure();

		public abstract SpectrStatus GetStatus(out int AvailableSpectra);
		public virtual SpectrStatus GetStatus()
		{
			int dummy;
			// The available-spectra count is read and then discarded.
			return GetStatus(out dummy);
		}

		public abstract SpectrumData GetSpectrumData();

		public abstract float[] GetSpectrum();


		public abstract float ActualTemperature { get; }

	}
}
