using System;
using System.IO;
using MelnoDex;
using Xunit;

namespace MelnoDex.Tests
{
	/// <summary>
	/// CalibratedSpectrometer's processing and calibration data, on the simulated spectrometer's spectra.
	/// Its spectra carry noise, so values are compared as means over pixel ranges.
	/// </summary>
	public class CalibratedProcessingTests : IDisposable
	{
		/// <summary>
		/// A simulated spectrometer whose raw spectra get spikes added from raw pixel 1100 on, 20 pixels apart.
		/// </summary>
		class SpikedSpectrometer : SimulatedSpectrometer
		{
			public float Spike;
			public int SpikeCount = 1;

			protected override SpectrometerStatus threadReadStatusAndData(out bool NewSpectrumAvailable, out bool CanSleep)
			{
				SpectrometerStatus status = base.threadReadStatusAndData(out NewSpectrumAvailable, out CanSleep);
				// The newest spectrum is the queue's last element, and the spikes are written into
				// it under the queue's lock. With 51 spikes the last one lands on raw pixel 1100 +
				// 20 * 50 = 2100, inside the 2548 raw pixels.
				if (NewSpectrumAvailable) lock (spectraQueue)
					for (int k = 0; k < SpikeCount; k++) spectraQueue.ToArray()[spectraQueue.Count - 1].Spectrum[1100 + 20 * k] += Spike;
				return status;
			}
		}

		/// <summary>
		/// A simulated spectrometer whose real pixels start at index 0, with its dark pixels after them.
		/// </summary>
		class TrailingDarkSpectrometer : SimulatedSpectrometer
		{
			/// <summary>
			/// With the 2548 raw pixels of the simulated spectrometer, this leaves raw pixels 2537
			/// to 2547 as the dark pixels.
			/// </summary>
			public TrailingDarkSpectrometer() { firstRealPixel = 0; firstDarkPixel = 2537; }
		}

		readonly SpikedSpectrometer spec = new SpikedSpectrometer();

		public CalibratedProcessingTests()
		{
			spec.Open();
		}

		public void Dispose()
		{
			spec.Close();
		}

		const SpectrometerProcessing Offset = SpectrometerProcessing.AdjustOffset;

		[Fact]
		public void OffsetAdjustmentAndRawData()
		{
			spec.ProcessingSteps = Offset;
			float[] corrected = TestSetup.TakeSpectrum(spec).Spectrum;
			Assert.Equal(2500, corrected.Length);
			// Once the offset is adjusted, this noisy range should sit near zero.
			Assert.InRange(TestSetup.Mean(corrected, 1900, 2300), -40, 60);

			spec.RawData = true;
			Assert.True(spec.RawData);
			Assert.Equal(2548, spec.PixelCount);
			SpectrumData raw = TestSetup.TakeSpectrum(spec);
			Assert.Equal(SpectrometerProcessing.None, raw.AppliedProcessingSteps);
			Assert.Equal(2548, raw.Spectrum.Length);
			// Raw data skips all processing and keeps every pixel, so these pixels read near the
			// offset of about 10000 counts.
			Assert.InRange(TestSetup.Mean(raw.Spectrum, 18, 29), 9900, 10100);

			// Leaving raw mode restores the earlier processing steps and the 2500 real pixels.
			spec.RawData = false;
			Assert.Equal(Offset, spec.ProcessingSteps);
			Assert.Equal(2500, spec.PixelCount);

			// The offset is subtracted when no dark pixels lead the real ones
			TrailingDarkSpectrometer trailing = new TrailingDarkSpectrometer();
			trailing.Open();
			trailing.ProcessingSteps = Offset;
			// The lower bound is wider than with leading dark pixels.
			Assert.InRange(TestSetup.Mean(TestSetup.TakeSpectrum(trailing).Spectrum, 1900, 2300), -100, 60);
			trailing.Close();
		}

		[Fact]
		public void DarkSpectraAreInterpolatedAndSubtracted()
		{
			float[,] dark = new float[2, 2500];
			for (int i = 0; i < 2500; i++) { dark[0, i] = 1000; dark[1, i] = 2000; }
			spec.DarkSetValues(new float[] { 0.1f, 0.2f }, dark);
			// 0.15 lies halfway between 0.1 and 0.2, so the value is (1000 + 2000) / 2 = 1500.
			Assert.Equal(1500f, spec.DarkSpectrum(0.15f)[7], 2);
			// Above the last time the dark spectrum is extrapolated: 2000 + (0.3 - 0.2) / 0.1 *
			// 1000 = 3000.
			Assert.Equal(3000f, spec.DarkSpectrum(0.3f)[7], 2);
			// Below the first time the first spectrum is kept rather than extrapolated, so the
			// value is 1000 and not 500.
			Assert.Equal(1000f, spec.DarkSpectrum(0.05f)[7], 2);
			Assert.Equal(2000f, spec.DarkSpectrum(0.2f)[7], 2);
			Assert.Throws<ArgumentException>(() => spec.DarkSpectrum(0f));
			// The times must ascend, and there must be one time per row of dark spectra.
			Assert.Throws<ArgumentException>(() => spec.DarkSetValues(new float[] { 0.2f, 0.1f }, dark));
			Assert.Throws<ArgumentException>(() => spec.DarkSetValues(new float[] { 0.1f }, dark));

			// The dark spectrum follows the spectrum's exposure time, not the setting when it is fetched
			spec.ExposureTime = 0.1f;
			spec.ProcessingSteps = Offset | SpectrometerProcessing.SubtractDark;
			spec.StartExposure();
			TestSetup.WaitFor(() => spec.AvailableSpectra > 0);
			// The setting changes after the spectrum is queued but before it is fetched.
			spec.ExposureTime = 0.2f;
			SpectrumData data = spec.GetSpectrumData();
			Assert.True((data.AppliedProcessingSteps & SpectrometerProcessing.SubtractDark) != 0);
			// The signal is near zero, so subtracting the 0.1 s dark level of 1000 gives about
			// -990. The 0.2 s level would give about -2000.
			Assert.InRange(TestSetup.Mean(data.Spectrum, 1900, 2300), -1040, -940);
		}

		[Fact]
		public void NonlinearityCorrectionDividesByPolynomial()
		{
			spec.ProcessingSteps = Offset | SpectrometerProcessing.CorrectNonlinearity;
			spec.NonlinearityCoefficients = new float[] { 1f, 0f, 0f, 0f };
			double plain = TestSetup.Mean(TestSetup.TakeSpectrum(spec).Spectrum, 1130, 1230);
			spec.NonlinearityCoefficients = new float[] { 2f, 0f, 0f, 0f };
			double halved = TestSetup.Mean(TestSetup.TakeSpectrum(spec).Spectrum, 1130, 1230);
			// A constant coefficient of 2 divides every value by 2.
			Assert.InRange(halved / plain, 0.48, 0.52);
			spec.NonlinearityCoefficients = new float[] { 1f, 0.001f, 0f };
			double bent = TestSetup.Mean(TestSetup.TakeSpectrum(spec).Spectrum, 1130, 1230);
			// The value is divided by 1 + 0.001 * x, where x is the uncorrected value. For x =
			// 1000 this gives 500. Fewer than four coefficients are accepted.
			Assert.InRange(bent, plain / (1 + 0.001 * plain) * 0.95, plain / (1 + 0.001 * plain) * 1.05);
		}

		[Fact]
		public void SpikeRemovalReplacesSpikeOrRefusesTooMany()
		{
			spec.Spike = 20000;
			spec.ProcessingSteps = Offset;
			float[] kept = TestSetup.TakeSpectrum(spec).Spectrum;
			// Raw pixel 1100 shows up as pixel 1068, so the real pixels start 32 raw pixels in.
			Assert.True(kept[1068] > kept[1067] + 15000);

			spec.ProcessingSteps = Offset | SpectrometerProcessing.RemoveTemporaryBadPixels;
			SpectrumData removed = TestSetup.TakeSpectrum(spec);
			// The spiked pixel is replaced by the mean of its two neighbours.
			Assert.Equal((removed.Spectrum[1067] + removed.Spectrum[1069]) / 2, removed.Spectrum[1068], 1);
			Assert.True((removed.AppliedProcessingSteps & SpectrometerProcessing.RemoveTemporaryBadPixels) != 0);

			// More than one spike per 50 pixels
			spec.SpikeCount = 51;
			// 51 spikes across 2500 pixels exceed the allowed one per 50 pixels, which is 50 in
			// all.
			Assert.Throws<InvalidOperationException>(() => TestSetup.TakeSpectrum(spec));
		}

		[Fact]
		public void SensitivityCalibrationAndSmoothingNormalise()
		{
			Assert.True(spec.CanUseSensitivityCalibration);
			spec.ExposureTime = 0.1f;
			spec.ProcessingSteps = Offset;
			double counts = TestSetup.Mean(TestSetup.TakeSpectrum(spec).Spectrum, 1130, 1230);

			// Normalised to percent of saturation (50000 less the offset of about 10000) per second of exposure
			spec.ProcessingSteps = Offset | SpectrometerProcessing.NormalizeExposureTime;
			SpectrumData normalised = TestSetup.TakeSpectrum(spec);
			// For example, 4000 counts at 0.1 s gives 4000 * 100 / 40000 = 10 percent, which is
			// 100 percent per second.
			Assert.InRange(TestSetup.Mean(normalised.Spectrum, 1130, 1230) / (counts * 100 / 0.1 / 40000), 0.95, 1.05);

			float[] sensitivity = new float[2500];
			for (int i = 0; i < 2500; i++) sensitivity[i] = i < 2000 ? 2f : 8f;
			spec.SensitivityCalibration = sensitivity;
			Assert.Equal(1.5f, spec.SensitivitySmoothing[1999]);
			Assert.Equal(1f, spec.SensitivitySmoothing[0]);
			spec.UseSensitivityCalibration = true;
			SpectrumData calibrated = TestSetup.TakeSpectrum(spec);
			// A sensitivity-calibrated spectrum reports -1 as its saturation value.
			Assert.Equal(-1f, calibrated.SaturationValue);
			// The sensitivity is 2 over pixels 1130 to 1230, so the normalised value is halved.
			Assert.InRange(TestSetup.Mean(calibrated.Spectrum, 1130, 1230) / (counts * 100 / 0.1 / 40000 / 2), 0.95, 1.05);

			spec.ProcessingSteps = Offset | SpectrometerProcessing.ScaleTo16BitRange | SpectrometerProcessing.SensitivitySmoothing;
			SpectrumData scaled = TestSetup.TakeSpectrum(spec);
			Assert.Equal(65535f, scaled.SaturationValue);
			Assert.True((scaled.AppliedProcessingSteps & SpectrometerProcessing.SensitivitySmoothing) != 0);
			// Scaling maps the 40000 usable counts onto 0 to 65535.
			Assert.InRange(TestSetup.Mean(scaled.Spectrum, 1130, 1230) / (counts * 65535 / 40000), 0.95, 1.05);
			spec.SensitivityCalibration = null;
			// UseSensitivityCalibration cannot be switched on without calibration data.
			Assert.Throws<InvalidOperationException>(() => spec.UseSensitivityCalibration = true);
		}

		[Fact]
		public void CalibrationRoundTripsThroughFileAndUserFolder()
		{
			// 17 dark spectra: the file keeps the first 16
			float[,] dark = new float[17, 2500];
			float[] times = new float[17];
			for (int n = 0; n < 17; n++)
			{
				times[n] = 0.1f * (n + 1);
				for (int i = 0; i < 2500; i++) dark[n, i] = i % 7;
			}
			spec.DarkSetValues(times, dark);
			spec.WavelengthCoefficients = new double[] { 400, 0.2, 1e-6, 0 };
			spec.NonlinearityCoefficients = new float[] { 1f, 2e-6f, 0f, 0f };
			spec.UserData = new byte[] { 1, 2, 3 };
			string file = Path.Combine(Path.GetTempPath(), "melnodex-cal-" + Guid.NewGuid().ToString("N") + ".bin");
			spec.SaveUserCalibrationToFile(file);

			SimulatedSpectrometer other = new SimulatedSpectrometer();
			other.Open();
			try
			{
				other.LoadUserCalibrationFromFile(file);
				Assert.False(other.DefaultCalibrationUsed);
				Assert.Equal(new double[] { 400, 0.2, 1e-6, 0 }, other.WavelengthCoefficients);
				Assert.Equal(2e-6f, other.NonlinearityCoefficients[1]);
				Assert.Equal(new byte[] { 1, 2, 3 }, other.UserData);
				Assert.Equal(16, other.DarkSpecTimes.Length);
				// Every dark spectrum holds i % 7, and 12 % 7 = 5.
				Assert.Equal(5f, other.DarkSpectrum(0.5f)[12]);

				// The user folder: the file name follows model and serial number
				spec.SaveUserCalibration();
				Assert.True(File.Exists(Path.Combine(CalibratedSpectrometer.CalibrationDataPath, "CalibrationData_Simulated spectrometer_sn0.bin")));
				other.WavelengthCoefficients = new double[] { 1, 1, 0, 0 };
				other.LoadUserCalibration();
				Assert.Equal(400.0, other.WavelengthCoefficients[0]);
				Assert.Equal("", other.CalibrationLoadError);
			}
			finally
			{
				other.Close();
				File.Delete(file);
				// The folder is deleted so that LoadUserCalibration in other tests finds no
				// calibration file there.
				if (Directory.Exists(CalibratedSpectrometer.CalibrationDataPath)) Directory.Delete(CalibratedSpectrometer.CalibrationDataPath, true);
			}
		}

		[Fact]
		public void MissingOrCorruptCalibrationLoadsDefaults()
		{
			spec.LoadUserCalibration();
			Assert.Equal("Calibration data file not found.", spec.CalibrationLoadError);
			Assert.True(spec.DefaultCalibrationUsed);
			// With no file, the wavelength coefficients fall back to 1, 1, 0, 0.
			Assert.Equal(new double[] { 1.0, 1.0, 0.0, 0.0 }, spec.WavelengthCoefficients);

			string file = Path.Combine(Path.GetTempPath(), "melnodex-bad-" + Guid.NewGuid().ToString("N") + ".bin");
			File.WriteAllBytes(file, new byte[] { 4, 4, 1, 7, 9, 9, 9, 9, 9 });
			try
			{
				spec.LoadUserCalibrationFromFile(file);
				Assert.Equal("Invalid calibration data format version V7.1", spec.CalibrationLoadError);
				// A file with an unknown format version leaves UserData unset.
				Assert.Null(spec.UserData);
			}
			finally
			{
				File.Delete(file);
			}
			// 0x10001 is 65537 bytes, one more than 64 KiB.
			Assert.Throws<ArgumentException>(() => spec.UserData = new byte[0x10001]);
		}
	}
}
