/*
 * Abstract base that turns raw sensor readouts into processed spectra. Derived classes supply
 * takeSpectrumRaw, which fills rawspecbuffer, and updateExposureTimeInDevice, which applies
 * exposureTime to the hardware. takeSpectrum calls takeSpectrumRaw and averagingCycle repeatedly
 * until the average is complete; in auto-exposure mode averagingCycle also rewrites exposureTime
 * and averaging. The finished average is then divided by the readout count, optionally stored as a
 * dark or reference spectrum, dark-subtracted, and scaled or converted into the selected intensity
 * unit. Finished spectra are taken from spdQueue under a lock, and numSpectraRemaining decides
 * whether setters may push values to the device at once.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DeviceClasses
{
	public abstract class ClassicArraySpectrometer : Spectrometer, IAutoExposure
	{
		/// <summary>
		/// Number of pixels copied per readout; pixel p of the spectrum is rawspecbuffer[p +
		/// firstSpectrumPixel].
		/// </summary>
		protected int pixelCount;
		protected float[] wavelengths;

		protected Version softwareVersion;
		protected Version hardwareVersion;

		protected bool autoExposure;
		protected int averaging = 1;
		protected int maxAveraging = 1;

		protected float exposureTime;
		/// <summary>
		/// Exposure time stamped on each new spectrum in averagingCycle. It is kept apart from
		/// exposureTime, which setters may change while spectra are still pending.
		/// </summary>
		protected float exposureTimeInDevice;
		/// <summary>
		/// In auto mode this is both the upper limit for exposure and the target total duration of
		/// one averaged spectrum.
		/// </summary>
		protected float autoExposureTime = 0.2f;
		protected float minExposureTime;
		protected float maxExposureTime;

		protected enum ExposureTypes { Normal, DarkSpectrum, ReferenceSpectrum }
		protected ExposureTypes exposureType;

		/// <summary>
		/// When set, the next averagingCycle throws away the accumulated spectrum, clears the flag
		/// and asks for another readout.
		/// </summary>
		protected bool skipNextSpectrum;
		/// <summary>
		/// A nonzero value means acquisition is under way: setters then do not update the device,
		/// and changes are rejected in auto mode.
		/// </summary>
		protected int numSpectraRemaining;

		protected Queue<SpectrumData> spdQueue = new Queue<SpectrumData>();

		/// <summary>
		/// Raw value treated as full scale; a peak of 65535 gives a load level of 1.0.
		/// </summary>
		protected int saturationLevel = 65536 - 1;

		protected int[] rawspecbuffer;
		protected Task takeSpectrumTask;
		protected int firstSpectrumPixel;

		protected ClassicArraySpectrometer() { }

		public override int PixelCount { get { return pixelCount; } }

		public override float[] Wavelengths { get { return wavelengths; } }

		public virtual string SoftwareVersion
		{
			get
			{
				if (softwareVersion != null)
					return softwareVersion.ToString();
				return "";
			}
		}

		public virtual string HardwareVersion
		{
			get
			{
				if (hardwareVersion != null)
					return hardwareVersion.ToString();

				return "";
			}
		}

		public virtual bool AutoExposure
		{
			get { return autoExposure; }
			set { autoExposure = value; }
		}

		public override float ExposureTime
		{
			get { return exposureTime; }
			set
			{
				// The range check comes first, then the auto-exposure lock. A valid value is
				// always stored, but it reaches the device only when no spectra remain.
				if (value < minExposureTime || value > maxExposureTime)
					throw new ArgumentOutOfRangeException("Invalid exposure time.");
				if (autoExposure && numSpectraRemaining != 0)
					throw new InvalidOperationException("Cannot change exposure time during auto exposure.");
				exposureTime = value;
				if (numSpectraRemaining == 0)
					updateExposureTimeInDevice();
			}
		}

		protected abstract void updateExposureTimeInDevice();

		protected abstract void takeSpectrumRaw();

		public override float MinExposureTime { get { return minExposureTime; } }

		public override float MaxExposureTime { get { return maxExposureTime; } }

		public override int Averaging
		{
			get { return averaging; }
			set
			{
				if (value < 1 || value > maxAveraging)
					throw new ArgumentOutOfRangeException("Invalid averaging value.");
				if (autoExposure && numSpectraRemaining != 0)
					throw new InvalidOperationException("Cannot change averaging during auto exposure.");
				// No device update happens here; averagingCycle reads the value, and in auto mode
				// it overwrites it.
				if (value != averaging)
				{
					averaging = value;
				}
			}
		}

		public override int MaxAveraging { get { return maxAveraging; } }

		public virtual float AutoExposureTime
		{
			get { return autoExposureTime; }
			set
			{
				if (value < minExposureTime || value > maxExposureTime)
					throw new ArgumentOutOfRangeException("Invalid auto exposure time.");

				autoExposureTime = value;
				// Lowering the auto limit also clamps the current exposure; for example, exposure
				// 0.5 with a new limit of 0.3 becomes 0.3.
				if (exposureTime > autoExposureTime)
				{
					exposureTime = autoExposureTime;
					if (numSpectraRemaining == 0)
						updateExposureTimeInDevice();
				}

			}
		}

		protected virtual ExposureTypes ExposureType
		{
			get { return exposureType; }
			set { exposureType = value; }
		}


		/// <summary>
		/// Returns null if cancellation is seen after a raw readout, and the partial average is
		/// discarded.
		/// </summary>
		protected SpectrumData takeSpectrum(CancellationToken cancel)
		{
			SpectrumData spd = null;
			bool avgComplete;
			do
			{
				takeSpectrumRaw();
				if (cancel.IsCancellationRequested)
					return null;
				avgComplete = averagingCycle(ref spd);
			} while (!avgComplete);

			// values is the same array as spd.Values, so edits made through either name touch the
			// same data.
			float[] values = spd.Values;

			// Divide the averaged spectrum by number of averages.
			if (spd.Averaging > 1)
			{
				// Turns the accumulated sums into means; for example, readouts of 100, 110 and 120
				// sum to 330 and become 110.
				int realAveraging = spd.Averaging;
				for (int p = 0; p < pixelCount; p++)
				{
					values[p] /= realAveraging;
				}
			}

			// A dark capture stores the averaged spectrum before subtraction and unit scaling,
			// then resets the type so only one spectrum is captured.
			if (exposureType == ExposureTypes.DarkSpectrum)
			{
				WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum, spd);
				ExposureType = ExposureTypes.Normal;
			}

			// Dark spectrum subtraction
			if (subtractDark)
			{
				if (darkSpectrum != null)
				{
					// Exact float equality picks the unscaled path. Otherwise the dark spectrum is
					// scaled by the exposure ratio; for example, a spectrum at 0.2 with a dark at
					// 0.1 subtracts twice the dark values.
					if (spd.ExposureTime == darkSpectrum.ExposureTime)
					{
						for (int p = 0; p < pixelCount; p++)
						{
							spd.Values[p] -= darkSpectrum.Values[p];
						}
					}
					else
					{
						float correction = spd.ExposureTime / darkSpectrum.ExposureTime;
						for (int p = 0; p < pixelCount; p++)
						{
							spd.Values[p] -= darkSpectrum.Values[p] * correction;
						}
					}
					spd.AppliedProcessing |= SpectrumData.ProcessingValues.DarkSpectrum_Subtracted;
				}
				else
				{
					throw new Exception("No dark spectrum available.");
				}
			}

			// The reference is stored after dark subtraction but before the unit scaling below.
			if (exposureType == ExposureTypes.ReferenceSpectrum)
			{
				WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.RefSpectrum, spd);
				ExposureType = ExposureTypes.Normal;
			}

			// Units numbered 1 to 5 are divided by exposure; for example, exposure 0.2 gives
			// cFactor 0.0005. Readout noise is scaled by the same factor so it stays comparable.
			if ((int)intensityUnit >= 1 && (int)intensityUnit <= 5)
			{
				float cFactor = 0.0001f / spd.ExposureTime;
				for (int p = 0; p < pixelCount; p++)
				{
					spd.Values[p] *= cFactor;
				}
				spd.ReadoutNoise *= cFactor;
			}

			switch (intensityUnit)
			{
				// Percent of the reference, pixel by pixel; no reference means an exception.
				case SpectrIntensityUnits.Transmittance:
					if (refSpectrum == null)
						throw new Exception("No reference spectrum available.");
					for (int p = 0; p < pixelCount; p++)
					{
						spd.Values[p] = spd.Values[p] * 100f / refSpectrum.Values[p];
					}
					spd.IntensityUnit = "%";
					break;
				case SpectrIntensityUnits.Reflectance:
					if (refSpectrum == null)
						throw new Exception("No reference spectrum available.");
					throw new NotImplementedException();
				case SpectrIntensityUnits.Absorbance:
					if (refSpectrum == null)
						throw new Exception("No reference spectrum available.");
					// Non-positive ratios cannot take a logarithm, so they get this fallback,
					// derived from the ratio of the reference exposure to the spectrum exposure.
					float badValue = -(float)Math.Log10(3.0518044E-5f * refSpectrum.ExposureTime / spd.ExposureTime);
					for (int p = 0; p < pixelCount; p++)
					{
						float pixelValue = values[p] / refSpectrum.Values[p];
						if (pixelValue > 0)
							values[p] = -(float)Math.Log10(pixelValue);
						else
							values[p] = badValue;
					}
					spd.IntensityUnit = "AU";
					break;
				case SpectrIntensityUnits.Calibrated:
					throw new NotImplementedException();
			}

			// The unit's numeric value is ORed into AppliedProcessing as a flag value.
			spd.AppliedProcessing |= (SpectrumData.ProcessingValues)intensityUnit;

			return spd;
		}

		/// <summary>
		/// Adds the current readout to spd, or starts a new spectrum when spd is null, and tracks
		/// the peak load. Returns true once enough readouts are accumulated. It may set spd to null
		/// to restart averaging after an exposure change.
		/// </summary>
		protected bool averagingCycle(ref SpectrumData spd)
		{
			if (skipNextSpectrum)
			{
				spd = null;
				skipNextSpectrum = false;
				return false;
			}

			float[] values;
			int max = 0;
			if (spd == null)
			{
				spd = new SpectrumData();
				values = new float[pixelCount];
				for (int p = 0; p < pixelCount; p++)
				{
					int val = rawspecbuffer[p + firstSpectrumPixel];
					values[p] = val;
					if (val > max)
						max = val;
				}
				spd.Values = values;
				spd.ExposureTime = exposureTimeInDevice;
				spd.Averaging = 1;
				// Back-dated by the exposure time to mark when exposure began. The auto branch
				// also uses it to measure the duration of each readout cycle.
				spd.TimeStamp = DateTime.Now - TimeSpan.FromSeconds(spd.ExposureTime);
				spd.SensorTemperature = ActualTemperature;
			}
			else
			{
				values = spd.Values;
				for (int p = 0; p < pixelCount; p++)
				{
					int val = rawspecbuffer[p + firstSpectrumPixel];
					values[p] += val;
					if (val > max)
						max = val;
				}
				spd.Averaging++;
			}

			// Load is this readout's peak divided by 65535; spd.LoadLevel keeps the highest load
			// across the averaged readouts.
			float loadLevel = (float)max / saturationLevel;
			if (loadLevel > spd.LoadLevel)
				spd.LoadLevel = loadLevel;

			if (autoExposure)
			{
				// A zero peak ends the spectrum at once, before the division by loadLevel below.
				if (loadLevel == 0)
					return true;

				// Cycle time is the elapsed time divided by the number of readouts. For example,
				// autoExposureTime 0.2 and a cycle of 0.05 give averaging 4, capped at
				// maxAveraging. If a cycle exceeds twice the target, averaging becomes 0 and the
				// current readout finishes the spectrum.
				float specCycleDuration = (float)(DateTime.Now - spd.TimeStamp).TotalSeconds / spd.Averaging;
				averaging = Math.Min((int)(autoExposureTime / specCycleDuration + 0.5f), maxAveraging);

				// Estimate the ideal exposure time
				float newExposureTime = spd.ExposureTime / loadLevel * 0.8f;
				if (loadLevel >= 1)
					newExposureTime /= 4; // If spectrum is saturated

				if (newExposureTime < minExposureTime)
					newExposureTime = minExposureTime;
				if (newExposureTime > autoExposureTime)
					newExposureTime = autoExposureTime;

				// When clamping leaves nothing to change, only the readout count decides
				// completion.
				if (newExposureTime == spd.ExposureTime)
					return spd.Averaging >= averaging;

				// A saturated readout discards the whole average and restarts at the shorter
				// exposure.
				if (loadLevel >= 1)
				{
					spd = null;
					exposureTime = newExposureTime;
					updateExposureTimeInDevice();
					return false;
				}

				if (spd.Averaging >= averaging)
				{
					// The finished average is kept; exposure changes for the next spectrum only if
					// load falls outside 0.7 to 0.85.
					if (loadLevel < 0.7f || loadLevel > 0.85f)
					{
						exposureTime = newExposureTime;
						updateExposureTimeInDevice();
					}

					return true;
				}
				else
				{
					// Only after the first readout is the wider 0.6 to 0.9 window checked, and a
					// restart happens if load lies outside it. Later unsaturated readouts keep
					// accumulating.
					if (spd.Averaging == 1)
					{
						if (loadLevel < 0.6f || loadLevel > 0.9f)
						{
							spd = null;
							exposureTime = newExposureTime;
							updateExposureTimeInDevice();
						}
					}
				}
				return false;
			}
			else
				return spd.Averaging >= averaging;
		}

		/// <summary>
		/// Throws if the queue is empty; the lock on the queue serialises access with other users
		/// of spdQueue.
		/// </summary>
		public override SpectrumData GetSpectrumData()
		{
			lock (spdQueue)
			{
				if (spdQueue.Count == 0)
					throw new InvalidOperationException("No spectrum available.");
				return spdQueue.Dequeue();
			}
		}

		public override float[] GetSpectrum()
		{
			lock (spdQueue)
			{
				if (spdQueue.Count == 0)
					throw new InvalidOperationException("No spectrum available.");
				return spdQueue.Dequeue().Values;
			}
		}

		/// <summary>
		/// Returns the stored objects themselves; any other index throws.
		/// </summary>
		public virtual SpectrumData ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra index)
		{
			switch (index)
			{
				case PridaZoSpectrometer.CalibrSpectra.DarkSpectrum:
					return darkSpectrum;
				case PridaZoSpectrometer.CalibrSpectra.RefSpectrum:
					return refSpectrum;
			}
			throw new NotImplementedException();
		}

		private SpectrumData darkSpectrum;
		private float darkSpectrumAvg;
		private SpectrumData refSpectrum;

		protected bool subtractDark;

		/// <summary>
		/// Stores clones, so later edits to spd do not change the stored copies; null clears the
		/// slot. For the dark spectrum it also computes the mean over all pixels into
		/// darkSpectrumAvg.
		/// </summary>
		public virtual void WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra index, SpectrumData spd, int passcode = 0)
		{
			switch (index)
			{
				case PridaZoSpectrometer.CalibrSpectra.DarkSpectrum:

					if (spd == null)
					{
						darkSpectrum = null;
						return;
					}

					darkSpectrum = (SpectrumData)spd.Clone();
					darkSpectrumAvg = 0;

					for (int p = 0; p < pixelCount; p++)
						darkSpectrumAvg += darkSpectrum.Values[p];

					darkSpectrumAvg /= pixelCount;

					break;

				case PridaZoSpectrometer.CalibrSpectra.RefSpectrum:

					if (spd == null)
					{
						refSpectrum = null;
						return;
					}

					refSpectrum = (SpectrumData)spd.Clone();

					// A reference in counts is scaled by 0.0001 / exposure, the same factor
					// takeSpectrum uses, and relabelled. A reference already per-time is kept as
					// is, and anything else throws.
					switch (refSpectrum.AppliedProcessing & SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration)
					{
						case SpectrumData.ProcessingValues.IntensityUnit_Counts:
							float factor = 0.0001f / refSpectrum.ExposureTime;
							for (int p = 0; p < pixelCount; p++)
								refSpectrum.Values[p] *= factor;
							refSpectrum.ReadoutNoise *= factor;

							// The unit bits are cleared before the new unit flag is set.
							refSpectrum.AppliedProcessing &= ~SpectrumData.ProcessingValues.IntensityUnit_SensitivityCalibration;
							refSpectrum.AppliedProcessing |= SpectrumData.ProcessingValues.IntensityUnit_CountsPerMs;

							break;
						case SpectrumData.ProcessingValues.IntensityUnit_CountsPerMs:
							break;
						default:
							throw new Exception("Spectrum is not in counts or counts/ms.");
					}
					break;

				default:
					throw new NotImplementedException();
			}

		}

		public virtual bool SubtractDark
		{
			get { return subtractDark; }
			set { subtractDark = value; }
		}


		protected SpectrIntensityUnits intensityUnit;

		public virtual SpectrIntensityUnits IntensityUnit
		{
			get { return intensityUnit; }
			set { intensityUnit = value; }
		}

	}
}
