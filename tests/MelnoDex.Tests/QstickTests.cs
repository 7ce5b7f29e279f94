/*
 * Runs Qstick and Qseries against a device attached through StandIns. The tests cover search, open
 * and identity, exposure limits, single, repeated and running exposures, firmware and model
 * checks, temperatures, processing on the device or the host, calibration pages, settings blocks,
 * I/O pins, resets, the bootloader and removal. xUnit builds a new instance for each test, so the
 * constructor attaches the default device (firmware 1.4.5, model 203) first. Dispose closes the
 * spectrometer and attaches the default again, undoing any Detach or other version a test chose.
 * Tests open the device through OpenQstick, which keeps it in the spec field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoDex;
using Xunit;

namespace MelnoDex.Tests
{
	/// <summary>
	/// Qstick and Qseries on the stand-in WinUSB host with its Qstick firmware.
	/// </summary>
	public class QstickTests : IDisposable
	{
		/// <summary>
		/// Holds the device that OpenQstick found, so Dispose can close it.
		/// </summary>
		Qstick spec;

		public QstickTests()
		{
			StandIns.Attach("qstick", "1.4.5", "203");
		}

		public void Dispose()
		{
			if (spec != null) spec.Close();
			StandIns.Attach("qstick", "1.4.5", "203");
		}

		Qstick OpenQstick()
		{
			Qstick[] found = Qstick.SearchDevices();
			// Exactly one device must be found.
			Assert.Single(found);
			// spec is assigned before Open, so a test can still read spec.IsOpen when Open throws,
			// and Dispose still closes it.
			spec = found[0];
			spec.Open();
			return spec;
		}

		[Fact]
		public void SearchOpenAndMeasureWithDeviceAveraging()
		{
			OpenQstick();
			Assert.Equal("Qstick", spec.ModelName);
			Assert.Equal("12345", spec.SerialNo);
			Assert.Equal("ID0203", spec.ModelID);
			Assert.Equal("1.4.5", spec.SoftwareVersion);
			Assert.Equal(2048, spec.PixelCount);
			spec.ExposureTime = 0.25f;
			// 0.25 s is accepted but 61 s is not, and an averaging of 0 is rejected.
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.ExposureTime = 61f);
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.Averaging = 0);

			SpectrumData single = TestSetup.TakeSpectrum(spec);
			Assert.Equal(2048, single.Spectrum.Length);
			Assert.Equal(1, single.Averaging);

			// A running exposure keeps the averaging it started with
			spec.StartExposure();
			// Averaging changes only after the exposure has started. The spectrum must therefore
			// still report 1 and match the single one: peak within 3 pixels, maximum within 10
			// percent.
			spec.Averaging = 4;
			// The Error clause ends the wait as soon as the device reports an error.
			TestSetup.WaitFor(() => spec.AvailableSpectra > 0 || spec.Status == SpectrometerStatus.Error);
			SpectrumData started = spec.GetSpectrumData();
			Assert.Equal(1, started.Averaging);
			int peak = Array.IndexOf(single.Spectrum, single.Spectrum.Max());
			Assert.InRange(Array.IndexOf(started.Spectrum, started.Spectrum.Max()), peak - 3, peak + 3);
			Assert.InRange(started.Spectrum.Max() / single.Spectrum.Max(), 0.9, 1.1);

			// Starting again restarts the running exposure with the settings of that moment
			spec.Averaging = 1;
			spec.StartExposure();
			spec.Averaging = 4;
			// The spectrum that TakeSpectrum returns is expected to use the 4 set after the last
			// start.
			Assert.Equal(4, TestSetup.TakeSpectrum(spec).Averaging);
		}

		[Fact]
		public void RepeatedExposuresInEachFirmwareBranch()
		{
			// Each version is attached in turn, opened, used for three exposures and closed, so
			// the next Attach starts from a closed device.
			foreach (string version in new[] { "5.0.0", "1.4.5", "1.1.0" })
			{
				StandIns.Attach("qstick", version, "203");
				OpenQstick();
				spec.ExposureTime = 0.005f;
				spec.Averaging = 2;
				spec.ProcessingSteps = SpectrometerProcessing.AdjustOffset;
				List<SpectrumData> spectra = new List<SpectrumData>();
				// The handler and the wait lock the same list because the event may be raised on a
				// thread other than the test's.
				spec.ExposureFinished += (s, e) => { lock (spectra) spectra.Add(e.SpectrumData); };
				spec.StartExposure(3);
				TestSetup.WaitFor(() => { lock (spectra) return spectra.Count >= 3; });
				Assert.All(spectra, d => Assert.Equal(2048, d.Spectrum.Length));
				Assert.All(spectra, d => Assert.Equal(2, d.Averaging));
				// With AdjustOffset, the TestSetup.Mean over 0..200 must lie within 20 of zero in
				// every spectrum.
				Assert.All(spectra, d => Assert.InRange(TestSetup.Mean(d.Spectrum, 0, 200), -20, 20));
				spec.Close();
			}
		}

		[Fact]
		public void OpenRefusesUnsupportedModelAndTooOldFirmware()
		{
			StandIns.Attach("qstick", "1.4.5", "999");
			// Model 999 must fail with DeviceNotFoundException and firmware 1.3.0 with
			// FirmwareTooOldException, each leaving the device closed.
			Assert.Throws<DeviceNotFoundException>(() => OpenQstick());
			Assert.False(spec.IsOpen);
			StandIns.Attach("qstick", "1.3.0", "203");
			Assert.Throws<FirmwareTooOldException>(() => OpenQstick());
			Assert.False(spec.IsOpen);
		}

		[Fact]
		public void TemperaturesAndSampleTemperature()
		{
			OpenQstick();
			Assert.InRange(spec.Temperature, 24f, 27f);
			Assert.True(spec.CheckTemperature());
			// Model 203 has no sample temperature and throws NotSupportedException; model 6202
			// reads one between 20 and 23.
			Assert.False(spec.CanReadSampleTemperature);
			Assert.Throws<NotSupportedException>(() => spec.SampleTemperature);
			spec.Close();

			StandIns.Attach("qstick", "1.4.5", "6202");
			OpenQstick();
			Assert.True(spec.CanReadSampleTemperature);
			Assert.InRange(spec.SampleTemperature, 20f, 23f);
		}

		[Fact]
		public void ProcessingStepsGoToTheDeviceUnlessOverridden()
		{
			StandIns.Attach("qstick", "5.0.0", "203");
			OpenQstick();
			Assert.Equal(spec.PixelCount, TestSetup.TakeSpectrum(spec).Spectrum.Length);
			spec.ProcessingSteps = SpectrometerProcessing.AdjustOffset;
			SpectrumData processed = TestSetup.TakeSpectrum(spec);
			Assert.Equal(SpectrometerProcessing.AdjustOffset, processed.AppliedProcessingSteps);

			// The device sends raw sums; the host adjusts the offset itself
			spec.DoNotProcessInDevice = true;
			SpectrumData onHost = TestSetup.TakeSpectrum(spec);
			Assert.Equal(2048, onHost.Spectrum.Length);
			// The dark mean processed on the host must stay within 20 of the one the device
			// processed.
			Assert.InRange(TestSetup.Mean(onHost.Spectrum, 0, 200) - TestSetup.Mean(processed.Spectrum, 0, 200), -20, 20);
		}

		[Fact]
		public void CalibrationPagesInDeviceMemory()
		{
			OpenQstick();
			// Restoring is not offered before a factory page is saved; after the save and a
			// reopen, it is.
			Assert.False(spec.CanRestoreFactoryCalibration);
			spec.WavelengthCoefficients = new double[] { 350, 0.25, 0, 0 };
			spec.UserData = new byte[] { 9, 8, 7 };
			spec.SaveFactoryCalibration();
			spec.WavelengthCoefficients = new double[] { 360, 0.25, 0, 0 };
			spec.SaveUserCalibration();

			spec.WavelengthCoefficients = new double[] { 1, 1, 0, 0 };
			// Loading the user page replaces the 1, 1 coefficients with the saved 360 and brings
			// back the user data.
			spec.LoadUserCalibration();
			Assert.Equal(360.0, spec.WavelengthCoefficients[0]);
			Assert.Equal(new byte[] { 9, 8, 7 }, spec.UserData);
			// Restoring the factory page affects only the open object; after a reopen, the user
			// calibration with 360 is in use again.
			spec.RestoreFactoryCalibration(true, true, true, true);
			Assert.Equal(350.0, spec.WavelengthCoefficients[0]);
			spec.Close();

			OpenQstick();
			Assert.True(spec.CanRestoreFactoryCalibration);
			Assert.Equal(360.0, spec.WavelengthCoefficients[0]);
		}

		[Fact]
		public void DeviceSettingsAreReadAndWritten()
		{
			OpenQstick();
			// The number passed in selects the block. This one holds 14 values, a changed element
			// 3 persists, and the number 1 throws InvalidOperationException.
			int[] settings = spec.ReadSettings(0x67cf);
			Assert.Equal(14, settings.Length);
			settings[3] = 4711;
			spec.WriteSettings(0x67cf, settings);
			Assert.Equal(4711, spec.ReadSettings(0x67cf)[3]);
			Assert.Throws<InvalidOperationException>(() => spec.ReadSettings(1));
		}

		[Fact]
		public void IOPinsFollowTheirConfiguration()
		{
			OpenQstick();
			// Pin 1 as a constant-high output is accepted, but pin 2 as input returns false. With
			// pin 1 high, IOPins has bit 1 set, 0x2.
			Assert.True(spec.SetIOPinConfiguration(1, SpectrometerIOConfiguration.OutputConstantHigh));
			Assert.False(spec.SetIOPinConfiguration(2, SpectrometerIOConfiguration.Input));
			Assert.Equal(SpectrometerIOConfiguration.OutputConstantHigh, spec.GetIOPinConfiguration(1));
			Assert.Equal(0x2, spec.IOPins);
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.GetIOPinConfiguration(4));
			// This model does not support hardware triggering and throws NotSupportedException.
			Assert.Throws<NotSupportedException>(() => spec.TriggerOption = SpectrometerTriggerOptions.HardwareTriggered);
		}

		[Fact]
		public void DebugFunctionsResetsAndBootloader()
		{
			OpenQstick();
			spec.DebugValue = 42;
			Assert.Equal(42, spec.DebugValue);
			spec.TestCalibrationMemory(true);
			// DeviceReset is expected to clear DebugValue to 0; StartBootloader then leaves the
			// object closed with status Closed.
			spec.Reset();
			spec.DeviceReset();
			Assert.Equal(0, spec.DebugValue);
			spec.StartBootloader(1234);
			Assert.False(spec.IsOpen);
			Assert.Equal(SpectrometerStatus.Closed, spec.Status);
		}

		[Fact]
		public void RemovalIsDetected()
		{
			OpenQstick();
			Assert.False(spec.CheckDeviceRemoved());
			// After Detach, CheckDeviceRemoved must notice the loss, close the object and leave
			// search results empty.
			StandIns.Detach("qstick");
			Assert.True(spec.CheckDeviceRemoved());
			Assert.False(spec.IsOpen);
			Assert.Empty(Qstick.SearchDevices());
		}

		[Fact]
		public void QseriesFindsAndMeasuresQstickProtocolDevices()
		{
			// Qseries must find the same Qstick-protocol device and measure 2048 pixels with it.
			Qseries[] found = Qseries.SearchDevices();
			Assert.Single(found);
			spec = found[0];
			spec.Open();
			Assert.Equal(2048, TestSetup.TakeSpectrum(spec).Spectrum.Length);
		}
	}
}
