using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MelnoDex
{

	/// <summary>
	/// Base class for spectrometers with pixel-to-wavelength conversion, nonlinearity calibration, 
	/// dark spectrum subtraction, and optional sensitivity calibration.
	/// </summary>
	public abstract class CalibratedSpectrometer : Spectrometer
	{
		/// <summary>Interface between .NET-serialized form and native calibration data</summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		protected struct CalibrationDataInterface
		{
			public UInt16 NumRealPixels;
			public UInt16 Version;
			public Single StraylightCoefficient;
			public Int64 WavelengthDate;
			public Single WavelengthTemperature;
			public Single WavelengthTemperatureCoefficient;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public Double[] WavelengthCoefficients;
			public Int64 NonlinearityDate;
			public Single NonlinearityTemperature;
			public Single NonlinearityTemperatureCoefficient;
			public Int32 NonlinearityNumCoefficients;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
			public Single[] NonlinearityCoefficients;
			public Int64 SensitivityDate;
			public Single SensitivityTemperature;
			public Single SensitivityTemperatureCoefficient;
			public Int32 SensitivityNumSpectra;
			public Int64 DarkSpecDate;
			public Single DarkSpecTemperature;
			public Single DarkSpecTemperatureCoefficient;
			public Int32 DarkSpecNumSpectra;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public UInt32[] DarkSpecTimes;
			public Int32 UserDataLength;
		};

		/// <summary>Default serialization version for GetCalibrationData()</summary>
		protected const UInt16 serializationDefaultVersion = 0x0205;

		/// <summary>True if RestoreFactoryCalibration() is supported</summary>
		protected bool canRestoreFactoryCalibration;

		/// <summary>Number of spectral data per acquisition</summary>
		protected int numDataValues;
		/// <summary>Number of real pixels</summary>
		public int numRealPixels;
		/// <summary>Timestamp of last spectrum</summary>
		protected DateTime timeStamp;
		/// <summary>Fraction of acquisition time used for last spectrum</summary>
		protected float loadLevel;

		/// <summary>Processing steps that this driver supports</summary>
		protected SpectrometerProcessing availableProcessingSteps;
		/// <summary>Processing steps applied to spectrum returned by GetSpectrumData()</summary>
		protected SpectrometerProcessing processingSteps;
		/// <summary>Standard processing</summary>
		protected SpectrometerProcessing defaultProcessingSteps;
		/// <summary>Value of ProcessingSteps before raw data was requested</summary>
		protected SpectrometerProcessing previousProcessing;

		/// <summary>Last spectrum from the spectrometer</summary>
		protected SpectrumData currentSpectrum;
		/// <summary>Index of first real pixel</summary>
		protected int firstRealPixel;
		/// <summary>Index of first dark pixel</summary>
		protected int firstDarkPixel;
		/// <summary>Number of dark pixels</summary>
		protected int numDarkPixels;
		/// <summary>
		/// True if pixel order in spectrum data is mirrored by lens imaging geometry.
		/// Spectrum, dark spectrum, and sensitivity calibration will be returned in 
		/// ascending order of wavelength.
		/// </summary>
		protected bool mirrorSpectrum;
		/// <summary>Offset from last measurement</summary>
		protected float previousOffset = -1E+30f;

		/// <summary>Exposure times of dark spectra</summary>
		protected float[] darkSpecTimes;
		/// <summary>Dark spectra</summary>
		public float[,] darkSpec;
		/// <summary>Dark spectrum at last requested exposure time</summary>
		protected float[] darkSpectrum;
		/// <summary>Exposure time of last requested dark spectrum</summary>
		float darkExposureTime = -1;

		/// <summary>Sensitivity calibration data</summary>
		protected float[] sensitivityCalibration;
		/// <summary>Sensitivity data after smoothing</summary>
		protected float[] sensitivitySmoothing;

		/// <summary>Coefficients of nonlinearity polynomial</summary>
		protected float[] nonlinearityCoefficients = new float[] { 1.0F, 0.0F, 0.0F, 0.0F };

		/// <summary>Error message from last call to LoadUserCalibration()</summary>
		protected string calibrationLoadError = "";

		/// <summary>Shown as current if temperature actually read hasn't changed too much</summary>
		protected float calibrationTemperatureWavelengths = float.NaN, calibrationTemperatureNonlinearity = float.NaN,
		   calibrationTemperatureDarkSpectra = float.NaN, calibrationTemperatureSensitivity = float.NaN;

		/// <summary>Value of AutoExposureMaxTime property</summary>
		float autoExposureMaxTime = 1.0F;

		/// <summary>Optional user data attached to calibration</summary>
		private byte[] userData;

		/// <summary>
		/// Protected default constructor.
		/// </summary>
		protected CalibratedSpectrometer()
			: base()
		{
			DarkInit(0);
		}

		/// <summary>
		/// Model name and serial number.
		/// </summary>
		public virtual string ModelID
		{
			get { return ""; }
		}

		/// <summary>
		/// Instrument version identification string.
		/// </summary>
		public virtual string HardwareVersion
		{
			get { return ""; }
		}

		/// <summary>
		/// MelnoDex version identification string.
		/// </summary>
		public virtual string SoftwareVersion
		{
			get { return ""; }
		}

		/// <summary>
		/// Time stamp of last spectrum.
		/// </summary>
		public override DateTime TimeStamp
		{
			get { return timeStamp; }
		}

		/// <summary>
		/// Fraction of acquisition time used for last spectrum.
		/// </summary>
		public override float LoadLevel
		{
			get { return loadLevel; }
		}

		/// <summary>
		/// Available processing steps as combination of flags.
		/// </summary>
		public virtual SpectrometerProcessing AvailableProcessingSteps
		{
			get { return availableProcessingSteps; }
		}

		/// <summary>
		/// Current processing steps as combination of flags.
		/// </summary>
		public virtual SpectrometerProcessing ProcessingSteps
		{
			get
			{
				return processingSteps;
			}
			set
			{
				processingSteps = value;

				// pixelCount follows whether the dark pixels are stripped from the returned
				// spectrum.
				if ((processingSteps & SpectrometerProcessing.AdjustOffset) != 0)
					pixelCount = numRealPixels;
				else
					pixelCount = numDataValues;
			}
		}

		/// <summary>
		/// Processing steps for standard processing mode.
		/// </summary>
		public virtual SpectrometerProcessing DefaultProcessingSteps
		{
			get { return defaultProcessingSteps; }
		}

		/// <summary>
		/// If true, then uncorrected data with raw pixel values is returned.
		/// </summary>
		public virtual bool RawData
		{
			get
			{
				return processingSteps == SpectrometerProcessing.None;
			}
			set
			{
				// Setting the state it already has does nothing, so previousProcessing is not
				// overwritten by None.
				if (value == (processingSteps == SpectrometerProcessing.None)) return;

				if (value)
				{
					previousProcessing = processingSteps;
					ProcessingSteps = SpectrometerProcessing.None;
				}
				else
				{
					// A saved value of zero means nothing was stored, and the current steps are
					// kept.
					if (previousProcessing != 0)
						ProcessingSteps = previousProcessing;
					previousProcessing = 0;
				}
			}
		}

		/// <summary>
		/// Latest spectrum read from the spectrometer.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">Spectrum not yet available.</exception>
		public sealed override float[] GetSpectrum()
		{
			SpectrumData data = GetSpectrumData();

			return data.Spectrum;
		}

		/// <summary>
		/// Latest spectrum with metadata read from the spectrometer.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">Spectrum not yet available.</exception>
		public virtual SpectrumData GetSpectrumData()
		{
			if (currentSpectrum == null || currentSpectrum.Spectrum == null)
				throw new InvalidOperationException("No data to read.");

			// Do corrections
			DoAdjustOffset(currentSpectrum);
			// The order matters. Offset adjustment strips the dark pixels, so the later steps see
			// numRealPixels values. Dark subtraction and the sensitivity steps only run when the
			// lengths match.
			DoCorrectNonlinearity(currentSpectrum);
			DoCorrectDark(currentSpectrum);
			DoRemoveTemporaryBadPixels(currentSpectrum);
			DoIntensityCalculation(currentSpectrum);

			// Save results
			SpectrumData data = currentSpectrum;
			// Clearing the spectrum makes the next call throw until a new spectrum has been
			// acquired, so one acquisition is never corrected twice.
			currentSpectrum = null;
			loadLevel = data.LoadLevel;
			timeStamp = data.TimeStamp;

			return data;
		}

		/// <summary>
		/// Use dark pixels to subtract offset from measured data.
		/// </summary>
		/// <param name="spdata"></param>
		protected virtual void DoAdjustOffset(SpectrumData spdata)
		{
			float offset = 0.0F;
			// Stays at 50 when there are fewer than two dark pixels, because no spread can be
			// computed from them.
			float standarddeviation = 50.0F;
			float[] data = spdata.Spectrum;
			int averaging = spdata.Averaging;

			// Offset adjustment
			if ((ProcessingSteps & SpectrometerProcessing.AdjustOffset) != 0)
			{
				// Offset adjustment with dark pixels
				if (numDarkPixels > 0)
				{
					float darksum = 0.0F;
					float sqsum = 0.0F;

					for (int n = firstDarkPixel; n < firstDarkPixel + numDarkPixels; n++)
					{
						// Raw values are sums over the averaged acquisitions, so each one is
						// divided by the averaging count before the statistics are taken.
						float part = data[n] / averaging;
						darksum += part;
						sqsum += part * part;
					}

					offset = darksum / numDarkPixels;

					if (numDarkPixels > 1)
					{
						// Sample variance from the running sums. Float rounding can make it
						// slightly negative, so it is clamped to zero before the square root.
						standarddeviation = (sqsum - darksum * darksum / numDarkPixels) / (numDarkPixels - 1);

						if (standarddeviation < 0.0F)
							standarddeviation = 0.0F;
						else
							standarddeviation = (float)Math.Sqrt(standarddeviation);
					}
					// Averages with the previous offset only when the new one lies within one
					// standard deviation of it, which damps jitter between frames. The initial
					// previousOffset of -1E+30 means the first frame is never averaged. Example:
					// new 100.4, previous 100.0, deviation 2.0 gives 100.2.
					if (Math.Abs(offset - previousOffset) < standarddeviation * 1.0F)
						offset = (offset + previousOffset) / 2.0F;

					previousOffset = offset;
				}

				// Copy and convert data, subtract offset, removing dark pixels
				if (firstRealPixel != 0)
				{
					// A new array of numRealPixels values drops the leading dark pixels. In the
					// other branch the array keeps its full length.
					float[] corrected = new float[numRealPixels];
					for (int n = 0; n < numRealPixels; n++)
						corrected[n] = data[n + firstRealPixel] / averaging - offset;
					spdata.Spectrum = corrected;
				}
				else
				{
					// Conversion to float, subtract offset
					for (int n = 0; n < numRealPixels; n++)
						data[n] = data[n] / averaging - offset;
				}

				// Mirror data in order of wavelength
				if (mirrorSpectrum)
					DoMirrorSpectrum(spdata.Spectrum);

				spdata.AppliedProcessingSteps |= SpectrometerProcessing.AdjustOffset;
			}
			else
			{
				// Conversion to float
				for (int n = data.Length; n > 0; n--)
					data[n - 1] = data[n - 1] / averaging;
			}

			// Correct saturation value
			spdata.SaturationValue -= offset;
			// The saturation level is moved by the same offset as the data. A non-positive result
			// would break the normalizations further on.
			if (spdata.SaturationValue <= 0.0F)
				throw new InvalidOperationException("Invalid saturation value.");
		}

		/// <summary>
		/// Mirror an array containing intensities or wavelengths.
		/// </summary>
		/// <param name="data"></param>
		protected void DoMirrorSpectrum(float[] data)
		{
			float part;
			int length = data.Length;
			// With an odd length the centre element stays in place.
			int middle = length / 2;

			// Exchange left and right half
			for (int n = 0; n < middle; n++)
			{
				part = data[length - 1 - n];
				data[length - 1 - n] = data[n];
				data[n] = part;
			}
		}

		/// <summary>
		/// Coefficients of polynomial to correct output nonlinearity.
		/// Ordered by increasing powers (constant first). Length is always 4.
		/// </summary>
		public virtual float[] NonlinearityCoefficients
		{
			get { return nonlinearityCoefficients; }
			set
			{
				nonlinearityCoefficients = value;
				if (CanReadTemperature) calibrationTemperatureNonlinearity = Temperature;
			}
		}
		/// <summary>
		/// Convert from detected amounts of light to true light intensity.
		/// </summary>
		/// <param name="spdata"></param>
		protected void DoCorrectNonlinearity(SpectrumData spdata)
		{
			if (nonlinearityCoefficients == null)
				return;
			if ((ProcessingSteps & SpectrometerProcessing.CorrectNonlinearity) != 0)
			{
				float measured, compensation, coeff0, coeff1, coeff2, coeff3, coeff4;
				float[] newspec = spdata.Spectrum;
				int length = newspec.Length;

				switch (nonlinearityCoefficients.Length)
				{
					case 1:
						coeff0 = nonlinearityCoefficients[0];
						for (int n = 0; n < length; n++)
							newspec[n] /= coeff0;
						break;

					case 2:
						coeff0 = nonlinearityCoefficients[0];
						coeff1 = nonlinearityCoefficients[1];
						for (int n = 0; n < length; n++)
							newspec[n] /= coeff0 + coeff1 * newspec[n];
						break;

					case 3:
						coeff0 = nonlinearityCoefficients[0];
						coeff1 = nonlinearityCoefficients[1];
						coeff2 = nonlinearityCoefficients[2];
						for (int n = 0; n < length; n++)
						{
							measured = newspec[n];
							// The measured value is divided by the polynomial c0 + c1*m + c2*m^2
							// in Horner form. Example: coefficients {1, 0.001, 0} and a reading of
							// 1000 give 1000 / 2 = 500.
							newspec[n] = measured / (coeff0 + measured * (coeff1 + coeff2 * measured));
						}
						break;

					case 4:
						coeff0 = nonlinearityCoefficients[0];
						coeff1 = nonlinearityCoefficients[1];
						coeff2 = nonlinearityCoefficients[2];
						coeff3 = nonlinearityCoefficients[3];
						for (int n = 0; n < length; n++)
						{
							measured = newspec[n];
							newspec[n] = measured / (coeff0 + measured * (coeff1 + measured * (coeff2 + measured * coeff3)));
						}
						break;

					case 5:
						coeff0 = nonlinearityCoefficients[0];
						coeff1 = nonlinearityCoefficients[1];
						coeff2 = nonlinearityCoefficients[2];
						coeff3 = nonlinearityCoefficients[3];
						coeff4 = nonlinearityCoefficients[4];
						for (int n = 0; n < length; n++)
						{
							measured = newspec[n];
							newspec[n] = measured / (coeff0 + measured * (coeff1 + measured * (coeff2 +
							   measured * (coeff3 + measured * coeff4))));
						}
						break;

					// With no coefficients the spectrum is left unchanged, but the step is still
					// marked as applied.
					case 0:
						break;

					// Same polynomial as the unrolled cases, evaluated by powers, for six or more
					// coefficients.
					default: // General polynomial evaluation
						float coeff, power;
						for (int n = 0; n < length; n++)
						{
							measured = newspec[n];
							power = 1.0F;
							coeff = 0.0F;
							for (int i = 0; i < nonlinearityCoefficients.Length; i++)
							{
								coeff += nonlinearityCoefficients[i] * power;
								power *= measured;
							}
							newspec[n] = measured / coeff;
						}
						break;
				}

				spdata.AppliedProcessingSteps |= SpectrometerProcessing.CorrectNonlinearity;
			}
		}

		#region Dark Spectrum

		/// <summary>
		/// Prepare dark spectrum lists.
		/// </summary>
		protected void DarkInit(int numDarkSpecTimes)
		{
			darkSpectrum = new float[numRealPixels];
			darkExposureTime = -1;
			darkSpec = new float[numDarkSpecTimes, numRealPixels];
			darkSpecTimes = new float[numDarkSpecTimes];
		}

		/// <summary>
		/// Store series of dark spectra in ascending order by exposure time.
		/// </summary>
		/// <param name="darkSpecTimes">Array of length N with exposure times 
		/// for dark spectra in ascending order.</param>
		/// <param name="darkSpec">Array N x M of dark spectra taken at given 
		/// exposure times. N is number of dark spectra and M is number of pixels,
		/// without skipped rows and extra timing pixels.</param>
		/// <exception cref="System.ArgumentException">Size of arguments insufficient or too large.</exception>
		public virtual void DarkSetValues(float[] darkSpecTimes, float[,] darkSpec)
		{
			if (darkSpecTimes == null || darkSpecTimes.Length == 0)
			{
				this.darkSpecTimes = new float[0];
				this.darkSpec = new float[0, numRealPixels];
			}
			else
			{
				if (darkSpec.GetLength(0) != darkSpecTimes.Length)
					throw new ArgumentException("Number of dark spectra does not match");

				if (darkSpec.GetLength(1) != numRealPixels)
					throw new ArgumentException("Dark spectrum number of pixels does not match");

				for (int n = 1; n < darkSpecTimes.Length; n++)
					if (darkSpecTimes[n] <= darkSpecTimes[n - 1])
						throw new ArgumentException("Series of exposure times is not strictly increasing");

				this.darkSpecTimes = darkSpecTimes;
				this.darkSpec = darkSpec;
			}

			darkSpectrum = new float[numRealPixels];
			darkExposureTime = -1;

			if (CanReadTemperature) calibrationTemperatureDarkSpectra = Temperature;
		}

		/// <summary>
		/// Exposure times of dark spectra.
		/// Array of length N in ascending order.
		/// </summary>
		public float[] DarkSpecTimes
		{
			get { return darkSpecTimes; }
		}

		/// <summary>
		/// Dark spectrum at given exposure time.
		/// Interpolate between known dark spectra.
		/// </summary>
		/// <param name="exposureTime">Exposure time for which the spectrum is desired.</param>
		/// <returns>Array of length given by numRealPixels.</returns>
		public float[] DarkSpectrum(float exposureTime)
		{
			// The result is cached per exposure time. The returned array is shared and is
			// overwritten by the next call with a different time.
			if (exposureTime != darkExposureTime)
			{
				darkExposureTime = exposureTime;

				if (darkSpecTimes.Length > 0)
				{
					if (darkExposureTime <= 0.0F)
						throw new ArgumentException("Invalid exposure time for dark spectrum");

					// Difference between exposure time
					float difference;

					// Exact dark spectrum exists
					bool exactDark = false;

					// Exposure time closest with negative difference or zero
					int lowerNearest = 0;

					// Locate exposure time in data
					while (true)
					{
						// Only one dark spectrum
						if (darkSpecTimes.Length == 1)
						{
							exactDark = true;
							break;
						}
						// Exits with lowerNearest equal to the count when the requested time is
						// above every stored time.
						if (lowerNearest == darkSpecTimes.Length) break;
						// After the loop, lowerNearest indexes the first stored time that is more
						// than 1 ms above the request, unless a match within 1 ms stopped the loop
						// first.
						difference = darkSpecTimes[lowerNearest] - darkExposureTime;

						// Less than 1 ms difference
						if (difference > -0.001F && difference < 0.001F)
						{
							exactDark = true;
							break;
						}
						if (difference > 0.0F) break;
						lowerNearest++;
					}

					float y, slope;

					if (exactDark)
					{
						// Exact dark spectrum exists
						for (int n = 0; n < numRealPixels; n++)
							darkSpectrum[n] = darkSpec[lowerNearest, n];
					}
					else if (lowerNearest == 0)
					{
						// Average values
						float average = 0.0F;

						for (int n = 0; n < numRealPixels; n++)
							average += darkSpec[0, n];
						average /= numRealPixels;

						for (int n = 0; n < numRealPixels; n++)
							darkSpectrum[n] = average;
					}
					else if (lowerNearest == darkSpecTimes.Length)
					{
						for (int n = 0; n < numRealPixels; n++)
						{
							// Extrapolates linearly from the last two spectra. At least two exist
							// here, because the single-spectrum case always counts as exact.
							slope = (darkSpec[lowerNearest - 1, n] - darkSpec[lowerNearest - 2, n]) /
							   (darkSpecTimes[lowerNearest - 1] - darkSpecTimes[lowerNearest - 2]);
							y = darkSpec[lowerNearest - 1, n] + slope * (darkExposureTime - darkSpecTimes[lowerNearest - 1]);

							darkSpectrum[n] = y;
						}
					}
					else
					{
						// Interpolate value
						for (int n = 0; n < numRealPixels; n++)
						{
							// Linear interpolation per pixel. Example: times 0.1 and 0.2 with
							// values 10 and 20 give 15 at 0.15.
							slope = (darkSpec[lowerNearest, n] - darkSpec[lowerNearest - 1, n]) /
							   (darkSpecTimes[lowerNearest] - darkSpecTimes[lowerNearest - 1]);
							y = darkSpec[lowerNearest - 1, n] + slope * (darkExposureTime - darkSpecTimes[lowerNearest - 1]);

							darkSpectrum[n] = y;
						}
					}
				}
			}
			return darkSpectrum;
		}

		/// <summary>
		/// Subtract interpolated dark spectrum from measured spectrum.
		/// </summary>
		/// <param name="spdata"></param>
		protected void DoCorrectDark(SpectrumData spdata)
		{
			if ((ProcessingSteps & SpectrometerProcessing.SubtractDark) != 0)
			{
				float[] data = spdata.Spectrum;

				// With no dark spectra stored, the step is skipped and is not marked as applied.
				if (darkSpecTimes.Length == 0)
					// No dark spectrum available
					return;

				float[] darkdata = DarkSpectrum(spdata.ExposureTime);

				// Perform checks
				if (darkdata.Length != numRealPixels)
					throw new Exception("Internal error: dark spectrum size mismatch.");

				// When offset adjustment is off, the data still holds numDataValues entries, and
				// the subtraction is skipped without marking.
				if (darkdata.Length != data.Length)
					return;

				// Subtract dark spectrum from measurement
				for (int n = data.Length; n > 0; n--)
					data[n - 1] -= darkdata[n - 1];

				spdata.AppliedProcessingSteps |= SpectrometerProcessing.SubtractDark;
			}
		}

		#endregion

		#region Remove cosmics

		/// <summary>
		/// Reject values out of range.
		/// </summary>
		protected void DoRemoveTemporaryBadPixels(SpectrumData spdata)
		{
			if ((ProcessingSteps & SpectrometerProcessing.RemoveTemporaryBadPixels) != 0)
			{
				float[] data = spdata.Spectrum;
				int length = data.Length;

				// Expected noise level
				double noise = 0.0D;

				// Find typical noise level
				float step; double sum = 0.0D, sumsq = 0.0D;
				int n;
				for (n = 1; n < length; n++)
				{
					step = data[n] - data[n - 1];
					sum += step;
					sumsq += step * step;
				}
				// Noise is the standard deviation of the steps between neighbouring pixels, so
				// smooth spectral structure contributes little to it.
				noise = sumsq / (length - 1) - (sum / (length - 1)) * (sum / (length - 1));

				// A flat spectrum has no usable noise level, and the step returns without being
				// marked.
				if (noise <= 1.0E-10) return;

				noise = Math.Sqrt(noise);

				float deltanoise = (float)noise;				// Threshold when cosmic is detected
				// 2^(-4/9) is about 0.735. A point is a spike only when both neighbours, after the
				// noise margin, are below about 73% of it.
				float condition = (float)Math.Pow(2, -4.0 / 9);

				// Following variables are floats because the comparison is made after subtracting float
				float prevnext, cosmic1, next2;
				int count = 0;
				for (int m = 1; m < length - 1; m++)
				{
					bool cosmic = false;

					if (data[m] > data[m - 1])
					{
						if (data[m] > data[m + 1])
						{
							// Peak
							cosmic1 = data[m] - deltanoise;
							prevnext = data[m - 1] + deltanoise;
							next2 = data[m + 1] + deltanoise;

							// Look for values strongly above peak
							cosmic = cosmic1 > 0.0F && prevnext > 0.0F && next2 > 0.0F &&
							   prevnext / cosmic1 < condition && next2 / cosmic1 < condition;
						}
					}
					else if (data[m] < data[m + 1])
					{
						// Dip
						cosmic1 = -data[m] - deltanoise;
						// Dips are tested by negating the values, so the same ratio test applies.
						prevnext = -data[m - 1] + deltanoise;
						next2 = -data[m + 1] + deltanoise;

						// Look for values strongly below dip
						cosmic = cosmic1 > 0.0F && prevnext > 0.0F && next2 > 0.0F &&
						   prevnext / cosmic1 < condition && next2 / cosmic1 < condition;
					}

					if (cosmic)
					{
						data[m] = (data[m - 1] + data[m + 1]) / 2.0F;
						// Skips the next pixel so the replaced value is not used to judge its
						// neighbour.
						m++;
						count++;

						// More than one spike per 50 pixels aborts. With 1024 pixels, the 21st
						// spike throws.
						if (count > length / 50)
							throw new InvalidOperationException("Too many spikes found in spectrum. Please take new dark spectra or turn off spike removal.");
					}
				}

				spdata.AppliedProcessingSteps |= SpectrometerProcessing.RemoveTemporaryBadPixels;
			}
		}

		#endregion
		#region Sensitivity calibration

		/// <summary>
		/// Enable sensitivity calibration.
		/// </summary>
		public virtual bool UseSensitivityCalibration
		{
			get
			{
				return (processingSteps & SpectrometerProcessing.SensitivityCalibration) != 0;
			}
			set
			{
				if (value)
				{
					if (!CanUseSensitivityCalibration)
						throw new InvalidOperationException("No sensitivity calibration available.");

					ProcessingSteps = processingSteps | SpectrometerProcessing.SensitivityCalibration;
				}
				else
					ProcessingSteps = processingSteps & ~SpectrometerProcessing.SensitivityCalibration;
			}
		}

		/// <summary>
		/// True if sensitivity calibration is available.
		/// </summary>
		public virtual bool CanUseSensitivityCalibration
		{
			get
			{
				return (availableProcessingSteps & SpectrometerProcessing.SensitivityCalibration) != 0 &&
				   sensitivityCalibration != null;
			}
		}

		/// <summary>
		/// Sensitivity calibration data.
		/// </summary>
		public virtual float[] SensitivityCalibration
		{
			get
			{
				return sensitivityCalibration;
			}
			set
			{
				sensitivityCalibration = value;
				if (CanReadTemperature) calibrationTemperatureSensitivity = Temperature;

				if (CanUseSensitivityCalibration)
					CalculateSensitivitySmoothing();
			}
		}

		/// <summary>
		/// Calculate smoothing function for sensitivity calibration.
		/// </summary>
		protected void CalculateSensitivitySmoothing()
		{
			if (sensitivityCalibration == null)
				throw new InvalidOperationException("No sensitivity calibration available.");

			sensitivitySmoothing = new float[numRealPixels];

			// Size of smoothing window in pixels
			int fwhm = numRealPixels / 5;
			// Example: 1000 pixels give fwhm 200 and window 101. The triangular weights then sum
			// to window squared, 10201, which is used as denom.
			int window = (int)(fwhm / 2.0F + 0.25F) + 1;
			float weighted;

			int denom = window * window;

			// In pixels
			for (int n = 0; n < numRealPixels; n++)
			{
				weighted = 0.0F;

				// Sum weighted sensitivity over smoothing window (triangular weighting)
				for (int i = -window + 1; i < window; i++)
				{
					// Outside the detector, the end values are repeated.
					if (n + i < 0)
						weighted += (window - Math.Abs(i)) * sensitivityCalibration[0];
					else if (n + i >= numRealPixels)
						weighted += (window - Math.Abs(i)) * sensitivityCalibration[numRealPixels - 1];
					else
						weighted += (window - Math.Abs(i)) * sensitivityCalibration[n + i];
				}

				// Divide triangular weighted sum by window size and current data point
				sensitivitySmoothing[n] = weighted / denom / sensitivityCalibration[n];

				// Do not allow smoothing by a factor larger than 1.5
				if (sensitivitySmoothing[n] > 1.5F)
					sensitivitySmoothing[n] = 1.5F;
			}
		}

		/// <summary>
		/// Smoothed sensitivity calibration.
		/// </summary>
		public float[] SensitivitySmoothing
		{
			get { return sensitivitySmoothing; }
		}

		#endregion

		#region Intensity calculation

		/// <summary>
		/// Measured signal is normalized.
		/// </summary>
		protected void DoIntensityCalculation(SpectrumData spdata)
		{
			float[] data = spdata.Spectrum;
			int length = data.Length;

			// For calculation of exposure time adjustment and sensitivity smoothing
			float normalization = 1.0F;

			if ((ProcessingSteps & SpectrometerProcessing.SensitivityCalibration) != 0 &&
			   sensitivityCalibration != null && sensitivityCalibration.Length == data.Length)
			{
				// Calibrate with sensitivity data (this also does exposure time scaling)
				if (spdata.ExposureTime <= 0.0F)
					throw new ArgumentException("Internal error: Exposure time is invalid.");

				if (spdata.SaturationValue <= 0.0F)
					throw new ArgumentException("Internal error: SaturationValue is invalid.");

				// Converts the signal to percent of saturation per unit of exposure time. Example:
				// exposure 0.01 and saturation 50000 give 100 / 0.01 / 50000 = 0.2.
				normalization = 100.0F / spdata.ExposureTime / spdata.SaturationValue;

				// Mark spectrum as converted to %/ms
				spdata.AppliedProcessingSteps |= SpectrometerProcessing.NormalizeExposureTime;

				for (int n = 0; n < length; n++)
					data[n] = data[n] * normalization / sensitivityCalibration[n];

				spdata.AppliedProcessingSteps |= SpectrometerProcessing.SensitivityCalibration;

				// After division by sensitivity there is no single saturation level, so -1 marks
				// it as undefined.
				spdata.SaturationValue = -1.0F;
				return;
			}
			else
			{
				if ((ProcessingSteps & SpectrometerProcessing.NormalizeExposureTime) != 0)
				{
					// Normalization without sensitivity calibration
					if (spdata.ExposureTime <= 0.0F)
						throw new ArgumentException("Internal error: Exposure time is invalid.");

					if (spdata.SaturationValue <= 0.0F)
						throw new ArgumentException("Internal error: SaturationValue is invalid.");

					normalization = 100.0F / spdata.ExposureTime / spdata.SaturationValue;

					// Mark spectrum as converted to %/ms
					spdata.AppliedProcessingSteps |= SpectrometerProcessing.NormalizeExposureTime;
				}
				else if ((ProcessingSteps & SpectrometerProcessing.ScaleTo16BitRange) != 0)
				{
					// Signal in 16 bit range of ushorts
					if (spdata.SaturationValue <= 0.0F)
						throw new ArgumentException("Internal error: SaturationValue is invalid.");

					normalization = 65535.0F / spdata.SaturationValue;

					// Mark spectrum as converted to 16 bit range
					spdata.AppliedProcessingSteps |= SpectrometerProcessing.ScaleTo16BitRange;
				}

				// Apply normalization, with sensitivity smoothing if requested
				if ((ProcessingSteps & SpectrometerProcessing.SensitivitySmoothing) != 0 &&
				   sensitivitySmoothing != null && sensitivitySmoothing.Length == data.Length)
				{
					// Values more than 10% above saturation get the plain normalization without
					// the smoothing factor.
					float truesaturation = spdata.SaturationValue * 1.1F;

					// Apply smoothing of sensitivity correction, but don't apply for saturated data
					// (then normalization already has been applied)
					for (int n = 0; n < length; n++)
					{
						if (data[n] > truesaturation)
							// Saturated
							data[n] *= normalization;
						else
							// Correct light level saturation corresponding to saturation at sensitivity maximum
							data[n] = data[n] * normalization * sensitivitySmoothing[n];
					}

					// Mark spectrum as smoothed
					spdata.AppliedProcessingSteps |= SpectrometerProcessing.SensitivitySmoothing;
					spdata.SaturationValue *= normalization;
				}
				else if (normalization != 1.0F)
				{
					for (int n = 0; n < length; n++)
						data[n] *= normalization;

					spdata.SaturationValue *= normalization;
				}
			}

			// Clamps at the end because sensitivity smoothing can push values past 65535.
			if ((ProcessingSteps & SpectrometerProcessing.ScaleTo16BitRange) != 0)
			{
				for (int n = 0; n < length; n++)
					if (data[n] > 65535.0F)
						data[n] = 65535.0F;

				spdata.SaturationValue = 65535.0F;
			}
		}

		#endregion

		/// <summary>
		/// User data that is part of the calibration.
		/// </summary>
		public virtual byte[] UserData
		{
			get
			{
				return userData;
			}
			set
			{
				// A null value throws here before the length check is reached.
				if (value.Length > 0x10000)
					throw new ArgumentException("User data length exceeds limit of 65536 bytes.");
				userData = value;
			}
		}

		/// <summary>
		/// Error message from last call to LoadUserCalibration().
		/// </summary>
		public String CalibrationLoadError
		{
			get { return calibrationLoadError; }
		}

		/// <summary>
		/// Write calibration data to application-local file in Windows user profile.
		/// </summary>
		public virtual void SaveUserCalibration()
		{
			if (Status != SpectrometerStatus.Idle)
				throw new InvalidOperationException("Spectrometer is not idle");

			if (!Directory.Exists(CalibrationDataPath))
				Directory.CreateDirectory(CalibrationDataPath);

			File.WriteAllBytes(calibrationDataFilename, SerializeCalibrationData(serializationDefaultVersion));
		}

		/// <summary>
		/// Write calibration data to given file.
		/// </summary>
		/// <param name="Filename">File name.</param>
		public void SaveUserCalibrationToFile(String Filename)
		{
			if (Status != SpectrometerStatus.Idle)
				throw new InvalidOperationException("Spectrometer is not idle");

			File.WriteAllBytes(Filename, SerializeCalibrationData(serializationDefaultVersion));
		}

		/// <summary>
		/// Read calibration data from application-local file in Windows user profile.
		/// </summary>
		public virtual void LoadUserCalibration()
		{
			if (Status != SpectrometerStatus.Idle)
				throw new InvalidOperationException("Spectrometer is not idle");

			if (!File.Exists(calibrationDataFilename))
			{
				LoadDefaultCalibration("Calibration data file not found.");
				return;
			}

			byte[] bytedata = File.ReadAllBytes(calibrationDataFilename);

			DeserializeCalibrationData(bytedata, true, true, true, true, true);
		}

		/// <summary>
		/// Read calibration data from given file.
		/// </summary>
		/// <param name="Filename">File name.</param>
		public void LoadUserCalibrationFromFile(String Filename)
		{
			if (Status != SpectrometerStatus.Idle)
				throw new InvalidOperationException("Spectrometer is not idle");

			byte[] bytedata = File.ReadAllBytes(Filename);
			DeserializeCalibrationData(bytedata, true, true, true, true, true);
		}

		/// <summary>
		/// Path to application-specific data directory of current Windows user.
		/// </summary>
		public static String CalibrationDataPath
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				   Path.Combine("Example_Instruments_Ltd", "MelnoDex"));
			}
		}

		/// <summary>
		/// Full path to calibration data file.
		/// </summary>
		private string calibrationDataFilename
		{
			get
			{
				string filename = "CalibrationData_" + ModelName;

				// Calibration data name must be valid file name
				if (!string.IsNullOrEmpty(SerialNo) &&
				    SerialNo.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
					filename += "_sn" + SerialNo;

				filename += ".bin";

				return Path.Combine(CalibrationDataPath, filename);
			}
		}

		/// <summary>
		/// Create calibration data block to save or transfer to another spectrometer.
		/// </summary>
		protected virtual byte[] SerializeCalibrationData(UInt16 Version)
		{
			byte[] bytedata;
			int index;

			// Format 0x0100 has a fixed header of eight bytes, with the counts in bytes 0 to 2 and
			// a sensitivity flag in byte 3.
			if (Version == 0x0100)
			{
				bytedata = new byte[8 +
				   wavelengthCoefficients.Length * 8 + 4 +
				   nonlinearityCoefficients.Length * 4 + 4 +
				   darkSpecTimes.Length * 4 + 4 +
				   darkSpecTimes.Length * numDataValues * 2 +
				   numRealPixels * 2 +
				   8];

				// Lengths of variable-length structures
				index = 0;
				// The byte casts keep only the low 8 bits of each count.
				bytedata[index++] = (byte)wavelengthCoefficients.Length;
				bytedata[index++] = (byte)nonlinearityCoefficients.Length;
				bytedata[index++] = (byte)darkSpecTimes.Length;
				bytedata[index++] = 1;

				// Alignment
				index = 8;

				// Temperatures
				Buffer.BlockCopy(BitConverter.GetBytes(calibrationTemperatureWavelengths), 0, bytedata, index, 4);
				index += 4;
				Buffer.BlockCopy(wavelengthCoefficients, 0, bytedata, index, wavelengthCoefficients.Length * 8);
				index += wavelengthCoefficients.Length * 8;

				Buffer.BlockCopy(BitConverter.GetBytes(calibrationTemperatureNonlinearity), 0, bytedata, index, 4);
				index += 4;
				Buffer.BlockCopy(nonlinearityCoefficients, 0, bytedata, index, nonlinearityCoefficients.Length * 4);
				index += nonlinearityCoefficients.Length * 4;

				Buffer.BlockCopy(BitConverter.GetBytes(calibrationTemperatureDarkSpectra), 0, bytedata, index, 4);
				index += 4;

				if (darkSpecTimes.Length > 0)
				{
					Buffer.BlockCopy(darkSpecTimes, 0, bytedata, index, darkSpecTimes.Length * 4);
					index += darkSpecTimes.Length * 4;

					if (numRealPixels == 0)
						// Must be set before DarkInit is called
						throw new Exception("Internal error: numRealPixels must be set before loading calibration.");
					if (numDarkPixels == 0 && numDataValues != numRealPixels)
						throw new Exception("Internal error: numDarkPixels zero unexpected.");

					// Apply offset to dark spectra
					for (int n = 0; n < darkSpecTimes.Length; n++)
					{
						int[] unconverted = new int[numDataValues];
						// Starting at zero ensures that only negative values shift the data.
						// Values are stored as unsigned counts, and the dark pixels get the same
						// shift so that the loader's offset subtraction removes it again.
						float minimum = 0.0F;

						for (int i = 0; i < numRealPixels; i++)
							if (darkSpec[n, i] < minimum) minimum = darkSpec[n, i];

						for (int i = 0; i < firstRealPixel; i++)
							unconverted[i] = (int)(-minimum + 0.5F);

						if (mirrorSpectrum)
						{
							for (int i = 0; i < numRealPixels; i++)
								unconverted[i + firstRealPixel] = (int)(darkSpec[n, numRealPixels - 1 - i] - minimum + 0.5F);
						}
						else
						{
							for (int i = 0; i < numRealPixels; i++)
								unconverted[i + firstRealPixel] = (int)(darkSpec[n, i] - minimum + 0.5F);
						}

						// Save as unsigned short
						for (int i = 0; i < numDataValues; i++)
						{
							// Low byte first, high byte second.
							bytedata[index++] = (byte)(unconverted[i] % 256);
							bytedata[index++] = (byte)(unconverted[i] / 256);
						}
					}
				}

				Buffer.BlockCopy(BitConverter.GetBytes(calibrationTemperatureSensitivity), 0, bytedata, index, 4);
				index += 4;

				// Find largest value in sensitivity calibration and store as scaling factor in float
				float largest = float.MinValue;
				for (int n = 0; n < numRealPixels; n++)
				{
					if (sensitivityCalibration[n] > largest)
						largest = sensitivityCalibration[n];
				}
				Buffer.BlockCopy(BitConverter.GetBytes(largest), 0, bytedata, index, 4);
				index += 4;

				// Scales so the largest value maps to 65535. Example: a largest value of 2.0
				// stores 1.0 as 32768.
				largest /= 65535.0F;	// Put into UInt16's

				// Scale sensitivity data to range from 1 .. 65535
				int scaled;
				for (int n = 0; n < numRealPixels; n++)
				{
					scaled = (int)(sensitivityCalibration[n] / largest + 0.5F);
					if (scaled < 1)
						scaled = 1;		// Zero signifies error

					// Store as UInt16
					bytedata[index] = (byte)(scaled % 256);
					bytedata[index + 1] = (byte)(scaled / 256);
					index += 2;
				}

				return bytedata;
			}

			// Only major version 2 is written by this path. Bit 0x0001 selects float sensitivity
			// over scaled UInt16 values, and bit 0x0004 adds user data.
			if (Version >> 8 != 0x2)
				throw new ArgumentException("Invalid calibration data format version");

			// Fill calibration data structure in unmanaged memory
			int size = Marshal.SizeOf(typeof(CalibrationDataInterface)) - 4; // User data length is only stored if flagged
			if ((Version & 0x0004) != 0)
				size += 4;

			int length = size;
			if (sensitivityCalibration != null)
			{
				if ((Version & 0x0001) == 0)
					length += numRealPixels * 2 + 4;
				else
					length += numRealPixels * 4;
			}
			length += Math.Min(darkSpecTimes.Length, 16) * numRealPixels * 2;
			if ((Version & 0x0004) != 0 && userData != null)
				length += userData.Length;

			bytedata = new byte[length];

			// Add calibration data
			CalibrationDataInterface ci = new CalibrationDataInterface();
			
			ci.WavelengthCoefficients = new Double[4];
			ci.NonlinearityCoefficients = new Single[9];
			ci.DarkSpecTimes = new UInt32[16];

			ci.Version = Version;
			ci.NumRealPixels = (UInt16)numRealPixels;

			ci.WavelengthTemperature = calibrationTemperatureWavelengths;
			for (int n = 0; n < 4; n++)
				ci.WavelengthCoefficients[n] = wavelengthCoefficients[n];

			ci.NonlinearityTemperature = calibrationTemperatureNonlinearity;
			ci.NonlinearityNumCoefficients = nonlinearityCoefficients.Length;
			// The struct holds at most 9 nonlinearity coefficients and 16 dark times, and extra
			// entries are dropped.
			if (ci.NonlinearityNumCoefficients > 9)
				ci.NonlinearityNumCoefficients = 9;
			for (int n = 0; n < ci.NonlinearityNumCoefficients; n++)
				ci.NonlinearityCoefficients[n] = nonlinearityCoefficients[n];

			ci.SensitivityTemperature = calibrationTemperatureSensitivity;
			ci.SensitivityNumSpectra = (sensitivityCalibration == null) ? 0 : 1;

			ci.DarkSpecTemperature = calibrationTemperatureDarkSpectra;
			ci.DarkSpecNumSpectra = darkSpecTimes.Length;
			if (ci.DarkSpecNumSpectra > 16)
				ci.DarkSpecNumSpectra = 16;
			for (int n = 0; n < ci.DarkSpecNumSpectra; n++)
				ci.DarkSpecTimes[n] = (UInt32)(darkSpecTimes[n] * 1000000.0F + 0.5F);

			if ((Version & 0x0004) != 0 && userData != null)
				ci.UserDataLength = userData.Length;

			IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CalibrationDataInterface)));
			Marshal.StructureToPtr(ci, ptr, true);
			// Only size bytes are copied, which omits the user data length when bit 0x0004 is
			// clear.
			Marshal.Copy(ptr, bytedata, 0, size);
			Marshal.FreeHGlobal(ptr);

			index = size;

			// Sensitivity data
			if (sensitivityCalibration != null)
			{
				if ((Version & 0x0001) == 0)
				{
					// Find largest value in sensitivity calibration and store as scaling factor in float
					float largest = float.MinValue;
					for (int n = 0; n < numRealPixels; n++)
					{
						if (sensitivityCalibration[n] > largest)
							largest = sensitivityCalibration[n];
					}

					Buffer.BlockCopy(BitConverter.GetBytes(largest), 0, bytedata, index, 4);
					index += 4;

					largest /= 65535.0F;	// Put into UInt16's

					// Scale sensitivity data to range from 1 .. 65535
					int scaled;
					for (int n = 0; n < numRealPixels; n++)
					{
						scaled = (int)(sensitivityCalibration[n] / largest + 0.5F);
						if (scaled < 1)
							scaled = 1;		// Zero signifies error

						// Store as UInt16
						bytedata[index++] = (byte)(scaled % 256);
						bytedata[index++] = (byte)(scaled / 256);
					}
				}
				else
				{
					Buffer.BlockCopy(sensitivityCalibration, 0, bytedata, index, numRealPixels * 4);
					index += numRealPixels * 4;
				}
			}

			// Store dark values as signed 16 bit integers
			if (darkSpec.Length != darkSpecTimes.Length * numRealPixels)
				throw new Exception("Internal error: darkSpec has incorrect length.");

			for (int n = 0; n < ci.DarkSpecNumSpectra; n++)
			{
				for (int i = 0; i < numRealPixels; i++)
				{
					// Dark values are rounded and clamped to the Int16 range.
					int unchecked_integer = Convert.ToInt32(darkSpec[n, i]);
					short checked_signed;

					if (unchecked_integer < Int16.MinValue)
						checked_signed = Int16.MinValue;
					else if (unchecked_integer > Int16.MaxValue)
						checked_signed = Int16.MaxValue;
					else
						checked_signed = (Int16)unchecked_integer;

					// The casts to byte keep the low 8 bits, so -1 is stored as 0xFF 0xFF.
					bytedata[index++] = (byte)(checked_signed % 256);
					bytedata[index++] = (byte)(checked_signed >> 8);
				}
			}

			// Optional user data
			if ((Version & 0x0004) != 0 && userData != null)
			{
				for (int n = 0; n < userData.Length; n++)
					bytedata[index++] = userData[n];
			}

			// Guards against the computed length and the written bytes drifting apart.
			if (index != bytedata.Length)
				throw new Exception("Internal error: calibration data size mismatch.");

			return bytedata;
		}

		/// <summary>
		/// Restore calibration data from serialized version, possibly containing unneeded bytes at end.
		/// </summary>
		/// <returns>Consumed bytes - can be used to find user data at end of the calibration data if flags True.</returns>
		protected virtual int DeserializeCalibrationData(byte[] bytedata,
														 bool wavelengths, bool nonlinearity,
														 bool dark, bool sensitivity, bool userdata)
		{
			calibrationLoadError = "";

			// Can't do without wavelength data
			if (bytedata == null || bytedata.Length < 4)
			{
				LoadDefaultCalibration("No calibration data available.");
				return 0;
			}

			// Bytes 2 and 3 are the little-endian Version field in format 2. In the old format
			// they hold the dark count and a sensitivity flag of 0 or 1, which always read as less
			// than 0x0200.
			int version = bytedata[2] + 256 * bytedata[3];

			try
			{
				if (version < 0x0200)
				{
					// Version before 2.00
					int expectedLength = 8 +
						bytedata[0] * 8 + 4 +
						bytedata[1] * 4 + 4 +
						bytedata[2] * 4 + 4 +
						bytedata[2] * numDataValues * 2 +
						numRealPixels * 2 +
						8;
					// The old format must match its computed length exactly. Format 2 allows
					// trailing bytes.
					if (bytedata.Length != expectedLength)
						throw new Exception("Calibration data size mismatch.");

					// Start of data
					int index = 8;

					// Read wavelengths
					if (wavelengths)
					{
						calibrationTemperatureWavelengths = BitConverter.ToSingle(bytedata, index);
						wavelengthCoefficients = new double[bytedata[0]];
						Buffer.BlockCopy(bytedata, index + 4, wavelengthCoefficients, 0, wavelengthCoefficients.Length * 8);
					}
					index += bytedata[0] * 8 + 4;

					// Read nonlinearity
					if (nonlinearity)
					{
						calibrationTemperatureNonlinearity = BitConverter.ToSingle(bytedata, index);
						nonlinearityCoefficients = new float[bytedata[1]];
						Buffer.BlockCopy(bytedata, index + 4, nonlinearityCoefficients, 0, nonlinearityCoefficients.Length * 4);
						// A zero constant term would divide by zero in the nonlinearity
						// correction, so identity coefficients are used instead.
						if (nonlinearityCoefficients.Length == 0 || nonlinearityCoefficients[0] == 0.0F)
						{
							nonlinearityCoefficients = new float[] { 1.0F, 0.0F, 0.0F, 0.0F };
							calibrationTemperatureNonlinearity = float.NaN;
						}
					}
					index += bytedata[1] * 4 + 4;

					// Read dark spectrum
					if (dark)
					{
						calibrationTemperatureDarkSpectra = BitConverter.ToSingle(bytedata, index);
						index += 4;

						// Resizes the dark arrays to the stored count before the times are copied
						// into them.
						DarkInit(bytedata[2]);
						Buffer.BlockCopy(bytedata, index, darkSpecTimes, 0, darkSpecTimes.Length * 4);
						index += darkSpecTimes.Length * 4;

						// Check that dark spectra are strictly increasing
						for (int n = 1; n < darkSpecTimes.Length; n++)
							if (darkSpecTimes[n] <= darkSpecTimes[n - 1])
							{
								DarkInit(0);
								throw new ArgumentException("Series of exposure times is not strictly increasing");
							}

						if (numRealPixels == 0)
							// Must be set before DarkInit is called
							throw new Exception("Internal error: numRealPixels must be set before loading calibration.");
						if (numDarkPixels == 0 && numDataValues != numRealPixels)
							throw new Exception("Internal error: numDarkPixels zero unexpected.");

						// Uncondense dark data into memory allowing all real pixels
						int[] unconverted = new int[numDataValues];

						for (int n = 0; n < darkSpecTimes.Length; n++)
						{
							for (int i = 0; i < numDataValues; i++)
								unconverted[i] = bytedata[index++] + bytedata[index++] * 256;

							// Calculate dark offset
							float offset = 0.0F;
							// Subtracting the mean of the dark pixels undoes the shift applied
							// when saving.
							if (numDarkPixels > 0)
							{
								float sum = 0.0F;
								for (int i = firstDarkPixel; i < firstDarkPixel + numDarkPixels; i++)
									sum += unconverted[i];
								offset = sum / numDarkPixels;
							}

							if (mirrorSpectrum)
							{
								for (int i = 0; i < numRealPixels; i++)
									darkSpec[n, numRealPixels - 1 - i] = unconverted[i + firstRealPixel] - offset;
							}
							else
							{
								for (int i = 0; i < numRealPixels; i++)
									darkSpec[n, i] = unconverted[i + firstRealPixel] - offset;
							}
						}
					}
					else
						index += 4 + bytedata[2] * 4 + bytedata[2] * numDataValues * 2;

					// Read sensitivity
					if (sensitivity)
					{
						calibrationTemperatureSensitivity = BitConverter.ToSingle(bytedata, index);
						index += 4;

						sensitivityCalibration = new float[numRealPixels];
						if (bytedata[3] > 0)
						{
							float scaling = BitConverter.ToSingle(bytedata, index) / 65535.0F;
							index += 4;

							for (int n = 0; n < numRealPixels; n++)
							{
								sensitivityCalibration[n] = (bytedata[index++] + bytedata[index++] * 256) * scaling;

								// Zero value indicates an error; use lowest value instead
								if (sensitivityCalibration[n] == 0.0F)
									sensitivityCalibration[n] = scaling;
							}
						}
						else
						{
							for (int n = 0; n < numRealPixels; n++)
								sensitivityCalibration[n] = 1.0F;
						}
					}
					else
						index += 4 + bytedata[3] * (numRealPixels + 4);

					// No user data in old format
					if (userdata)
						userData = null;

					return expectedLength;
				}

				// Use structure cast to parse data. Data shorter than the structure (no user data
				// length, or cut short) is copied into a zero-filled buffer of its size first, so the
				// cast never reads past its end; the size check below rejects data cut short.
				byte[] header = bytedata;
				if (header.Length < Marshal.SizeOf(typeof(CalibrationDataInterface)))
					Array.Resize(ref header, Marshal.SizeOf(typeof(CalibrationDataInterface)));
				GCHandle handle = GCHandle.Alloc(header, GCHandleType.Pinned);
				CalibrationDataInterface ci =
				   (CalibrationDataInterface)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(CalibrationDataInterface));
				// The buffer is pinned only while the struct is copied out of it.
				handle.Free();

				// A value of 1.0F stored as float means one spectrum
				if (ci.SensitivityNumSpectra == 1065353216)
					ci.SensitivityNumSpectra = 1;

				if (ci.Version >> 8 != 0x2)
					throw new ArgumentException("Invalid calibration data format version");

				int size = Marshal.SizeOf(typeof(CalibrationDataInterface)) - 4; // User data length is only stored if flagged
				if ((ci.Version & 0x0004) != 0)
					size += 4;

				int sensitivitysize = 0;
				if (ci.SensitivityNumSpectra != 0)
				{
					if ((ci.Version & 0x0001) == 0)
						sensitivitysize = ci.NumRealPixels * 2 + 4;
					else
						sensitivitysize = ci.NumRealPixels * 4;
				}

				int darksize = ci.DarkSpecNumSpectra * ci.NumRealPixels * 2;

				int userdatasize = 0;
				if ((ci.Version & 0x0004) != 0)
					userdatasize = ci.UserDataLength;

				int actualsize = size + sensitivitysize + darksize + userdatasize;

				// Extra bytes after the data are allowed. The return value tells the caller where
				// they start.
				if (actualsize > bytedata.Length)
					throw new Exception("Internal error: calibration data size is too small.");

				// Calibration from an instrument with another pixel count is rejected, and
				// defaults are loaded instead.
				if (ci.NumRealPixels != numRealPixels)
					throw new Exception("Data has " + ci.NumRealPixels + " instead of " + numRealPixels + " pixels.");

				if (wavelengths)
				{
					calibrationTemperatureWavelengths = ci.WavelengthTemperature;
					wavelengthCoefficients = new double[4];
					for (int n = 0; n < 4; n++)
						wavelengthCoefficients[n] = ci.WavelengthCoefficients[n];
				}

				if (nonlinearity)
				{
					calibrationTemperatureNonlinearity = ci.NonlinearityTemperature;
					nonlinearityCoefficients = new float[ci.NonlinearityNumCoefficients];
					for (int n = 0; n < ci.NonlinearityNumCoefficients; n++)
						nonlinearityCoefficients[n] = ci.NonlinearityCoefficients[n];

					// First coefficient must be non-zero
					if (nonlinearityCoefficients.Length == 0 || nonlinearityCoefficients[0] == 0.0F)
					{
						nonlinearityCoefficients = new float[] { 1.0F, 0.0F, 0.0F, 0.0F };
						calibrationTemperatureNonlinearity = float.NaN;
					}
				}

				if (sensitivity)
				{
					int index = size;

					calibrationTemperatureSensitivity = ci.SensitivityTemperature;
					if (ci.SensitivityNumSpectra == 0)
					{
						sensitivityCalibration = null;
					}
					else if ((ci.Version & 0x0001) == 0)
					{
						sensitivityCalibration = new float[numRealPixels];

						float scaling = BitConverter.ToSingle(bytedata, index) / 65535.0F;
						index += 4;

						for (int n = 0; n < numRealPixels; n++)
						{
							sensitivityCalibration[n] = (bytedata[index++] + bytedata[index++] * 256) * scaling;

							// Zero value indicates an error; use lowest value instead
							if (sensitivityCalibration[n] == 0.0F)
								sensitivityCalibration[n] = scaling;
						}
					}
					else
					{
						sensitivityCalibration = new float[numRealPixels];
						Buffer.BlockCopy(bytedata, index, sensitivityCalibration, 0, numRealPixels * 4);
						index += numRealPixels * 4;
					}
				}

				if (dark)
				{
					int index = size + sensitivitysize;

					calibrationTemperatureDarkSpectra = ci.DarkSpecTemperature;
					DarkInit(ci.DarkSpecNumSpectra);
					for (int n = 0; n < ci.DarkSpecNumSpectra; n++)
						// Unit: microseconds in .bin
						darkSpecTimes[n] = ci.DarkSpecTimes[n] * 1.0E-6F;

					for (int n = 0; n < darkSpecTimes.Length; n++)
						for (int i = 0; i < numRealPixels; i++)
							darkSpec[n, i] = (short)(bytedata[index++] + (bytedata[index++] << 8));

					// Check that dark spectra are strictly increasing
					for (int n = 1; n < darkSpecTimes.Length; n++)
						if (darkSpecTimes[n] <= darkSpecTimes[n - 1])
						{
							DarkInit(0);
							throw new ArgumentException(
							   "Internal error: series of dark exposure times is not strictly increasing.");
						}
				}

				if (userdata && (ci.Version & 0x0004) != 0)
				{
					int index = size + sensitivitysize + darksize;
					userData = new byte[userdatasize];
					for (int n = 0; n < userdatasize; n++)
						userData[n] = bytedata[index++];
				}

				return actualsize;
			}
			catch (Exception ex)
			{
				// Any failure loads the defaults and records the message with the version, for
				// example " V2.1".
				LoadDefaultCalibration(ex.Message + " V" + (version >> 8) + '.' + (version & 0xFF));
				return 0;
			}

		}

		/// <summary>
		/// Set default values during calibration import.
		/// </summary>
		protected virtual void LoadDefaultCalibration(string Reason)
		{
			// Pixel wavelengths - provide dummy values
			wavelengthCoefficients = new double[] { 1.0, 1.0, 0.0, 0.0 };

			// No dark spectrum
			DarkInit(0);

			// No nonlinearity correction
			nonlinearityCoefficients = new float[] { 1.0F, 0.0F, 0.0F, 0.0F };

			// No sensitivity correction
			sensitivityCalibration = new float[numRealPixels];
			for (int n = 0; n < numRealPixels; n++)
				sensitivityCalibration[n] = 1.0F;

			calibrationTemperatureDarkSpectra = calibrationTemperatureNonlinearity =
			   calibrationTemperatureSensitivity = calibrationTemperatureWavelengths = float.NaN;

			// No user data
			userData = null;

			// Store error message
			calibrationLoadError = Reason;
		}

		/// <summary>
		/// True if wavelength or nonlinearity data needed to be overwritten with defaults because of missing or invalid file.
		/// </summary>
		public bool DefaultCalibrationUsed
		{
			// Any non-empty load error means default calibration values are in use.
			get { return calibrationLoadError != ""; }
		}

		/// <summary>
		/// True if spectrometer has factory calibration data.
		/// </summary>
		public virtual bool CanRestoreFactoryCalibration
		{
			get { return canRestoreFactoryCalibration; }
		}

		/// <summary>
		/// Read OEM calibration from spectrometer flash memory or serial EEPROM.
		/// </summary>
		/// <param name="restoreWavelengths">Read wavelength calibration from spectrometer.</param>
		/// <param name="restoreNonlinearity">Read nonlinearity calibration data from spectrometer (if available).</param>
		/// <param name="restoreDarkSpectra">Read dark spectra from spectrometer.</param>
		/// <param name="restoreSpectralSensitivity">Read sensitivity calibration data.</param>
		public virtual void RestoreFactoryCalibration(bool restoreWavelengths, bool restoreNonlinearity,
													bool restoreDarkSpectra, bool restoreSpectralSensitivity)
		{
			throw new InvalidOperationException("No factory calibration available.");
		}

		/// <summary>
		/// Temperature when wavelength calibration was stored.
		/// </summary>
		public virtual float CalibrationTemperatureWavelengths
		{
			get { return calibrationTemperatureWavelengths; }
		}

		/// <summary>
		/// Temperature when nonlinearity calibration was stored.
		/// </summary>
		public virtual float CalibrationTemperatureNonlinearity
		{
			get { return calibrationTemperatureNonlinearity; }
		}

		/// <summary>
		/// Temperature when dark spectra calibration was stored.
		/// </summary>
		public virtual float CalibrationTemperatureDarkSpectra
		{
			get { return calibrationTemperatureDarkSpectra; }
		}

		/// <summary>
		/// Temperature when sensitivity calibration was stored.
		/// </summary>
		public virtual float CalibrationTemperatureSensitivity
		{
			get { return calibrationTemperatureSensitivity; }
		}

		/// <summary>
		/// Check temperature of nonlinearity, sensitivity, or dark spectrum calibration.
		/// </summary>
		/// <returns>True if temperature has changed too much.</returns>
		public virtual bool CheckTemperature()
		{
			bool equivalentWavelengths, equivalentNonlinearity, equivalentDarkSpectrum, equivalentSensitivity;

			return(CheckTemperature(out equivalentWavelengths,
								    out equivalentNonlinearity,
							 	    out equivalentDarkSpectrum,
								    out equivalentSensitivity));
		}

		/// <summary>
		/// Check temperature of nonlinearity, sensitivity, or dark spectrum calibration.
		/// </summary>
		/// <returns>True if temperature has changed too much.</returns>
		public virtual bool CheckTemperature(out bool wavelengths, out bool nonlinearity, out bool darkSpectra, out bool sensitivity)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Set coefficients of polynomial to convert from pixel to nm scale. Ordered by increasing powers (constant first).
		/// </summary>
		public override double[] WavelengthCoefficients
		{
			set
			{
				wavelengthCoefficients = value;
				if (CanReadTemperature) calibrationTemperatureWavelengths = Temperature;
			}
			get { return wavelengthCoefficients; }
		}

		/// <summary>
		/// Longest exposure time allowed for automatic exposure (default 1 s). Should not be set too
		/// high if resulting saturation is to be detected.
		/// </summary>
		/// <exception cref="System.ArgumentException">Value exceeds MaxExposureTime.</exception>
		public float AutoExposureMaxTime
		{
			get { return autoExposureMaxTime; }
			set
			{
				if (value > MaxExposureTime)
					throw new ArgumentException("Maximum time for autoexposure is too long.");
				autoExposureMaxTime = value;
			}
		}

		/// <summary>
		/// Adjust exposure time toward a target load level, based on the load level of the last spectrum.
		/// The limits are the minimum exposure time of the spectrometer and AutoExposureMaxTime.
		/// </summary>
		public AutoExposureResults AutoExposure()
		{
			float currentexposure = ExposureTime;
			float newexposure = currentexposure;

			// A zero load level gives no usable measure, so the time is left unchanged.
			if (LoadLevel > 0.0F)
			{
				// Must not overflow load level
				if (LoadLevel > 1.0F) newexposure *= 0.4F;

				// Target load level shall be .7 - .9 or 0.8
				if (LoadLevel > 0.9 || LoadLevel < 0.7)
					newexposure *= 0.8F / LoadLevel;

				// Check that minimum exposure time has not been undershot
				if (newexposure < minExposureTime)
				{
					newexposure = minExposureTime;
					// The time is only written when it changes, but the limit result is returned
					// either way.
					if (newexposure != currentexposure) ExposureTime = newexposure;
					return AutoExposureResults.TooMuchLight;
				}

				if (newexposure > autoExposureMaxTime)
				{
					newexposure = autoExposureMaxTime;
					if (newexposure != currentexposure) ExposureTime = newexposure;
					return AutoExposureResults.TooLittleLight;
				}

				if (newexposure != currentexposure)
				{
					ExposureTime = newexposure;
					return AutoExposureResults.Changed;
				}
			}

			return AutoExposureResults.NotChanged;
		}
	
		/// <summary>
		/// Type of auxiliary CommunicationInterface (for example, a second interface to the same spectrometer) available.
		/// </summary>
		public virtual AuxInterfaces AuxInterfaceType
		{
			get { return AuxInterfaces.None; }
		}

		/// <summary>
		/// Auxiliary communication interface, if available.
		/// </summary>
		public virtual CommunicationInterface AuxInterface
		{
			get { return null; }
		}
	}

}
