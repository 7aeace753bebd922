/*
 * Holds one spectrum's values and its acquisition metadata. Clone makes a memberwise copy and then
 * gives the copy its own Values array, so changing the copy's values leaves the original
 * unchanged.
 */
using System;

namespace DeviceClasses
{

	/// <summary>
	/// Encapsulates spectrum values and metadata.
	/// </summary>
	public class SpectrumData : ICloneable
	{
		public float[] Values;

		/// <summary>
		/// Throws when Values is null.
		/// </summary>
		public int PixelCount { get { return Values.Length; } }

		public float ExposureTime;
		public int Averaging = 1;

		public DateTime TimeStamp = DateTime.Now;

		public float LoadLevel = 0;

		public float SensorTemperature = -300;

		[Flags]
		public enum ExposureSettingsValues
		{
			DetInt_Set = 1,
			Saturated = 1 << 1,
			DetInt_Optimizing = 1 << 2,
			ADCOutputMode_Set = 1 << 3,
			ADCOutputMode_16bit = 1 << 4,
			NotConverged = 1 << 5,
		}
		public ExposureSettingsValues ExposureSettings = 0;

		/// <summary>
		/// The low four bits hold the intensity unit and bits 4 to 7 hold the dark-spectrum mode,
		/// each read with its mask. For example, Absorbance plus Subtracted is 4 | 16 = 20, which
		/// gives 4 under IntensityUnit_Mask and 16 under DarkSpectrum_Mask.
		/// </summary>
		[Flags]
		public enum ProcessingValues
		{
			IntensityUnit_Counts = 0,
			IntensityUnit_CountsPerMs = 1,
			IntensityUnit_Transmittance = 2,
			IntensityUnit_Reflectance = 3,
			IntensityUnit_Absorbance = 4,
			IntensityUnit_Calibrated = 5,
			IntensityUnit_Evaluated = 6,
			IntensityUnit_SensitivityCalibration = 15,
			DarkSpectrum_None = 0,
			DarkSpectrum_Subtracted = 1 << 4,
			DarkSpectrum_SubtractedTempComp = 3 << 4,
			IntensityUnit_Mask = 15,
			DarkSpectrum_Mask = 15 << 4,
		}
		public ProcessingValues AppliedProcessing = 0;

		public float DarkAvg;
		public float ReadoutNoise;

		public string Name = "";

		public string IntensityUnit = "";

		public string Sample = "";

		public object Clone()
		{
			SpectrumData spdClone = (SpectrumData)base.MemberwiseClone();
			// Without this copy, both objects would share one array. The call throws if Values is
			// null.
			spdClone.Values = (float[])Values.Clone();
			return spdClone;
		}
	}

}
