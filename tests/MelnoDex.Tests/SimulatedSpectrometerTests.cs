/*
 * Tests SimulatedSpectrometer through xUnit, with each test getting a fresh instance that the
 * constructor finds and opens, and that Dispose closes. The tests cover exposure and averaging
 * limits and their change events, and single spectra read back through TestSetup.TakeSpectrum.
 * They also cover repeated and continuous exposures delivered through ExposureFinished, a failing
 * handler that puts the device in Error, auto exposure, per-pin IO settings, temperature checks,
 * and closing and reopening. Checks that depend on timing poll with TestSetup.WaitFor instead of
 * sleeping a fixed time.
 */
using System;
using System.Collections.Generic;
using MelnoDex;
using Xunit;

namespace MelnoDex.Tests
{
	public class SimulatedSpectrometerTests : IDisposable
	{
		readonly SimulatedSpectrometer spec;

		public SimulatedSpectrometerTests()
		{
			SimulatedSpectrometer[] found = SimulatedSpectrometer.SearchDevices();
			// Assert.Single makes the constructor, and so every test, fail if SearchDevices finds
			// no device or more than one.
			Assert.Single(found);
			spec = found[0];
			spec.Open();
		}

		public void Dispose()
		{
			spec.Close();
		}

		[Fact]
		public void OpenSetExposureAndTakeSingleSpectrum()
		{
			Assert.True(spec.IsOpen);
			Assert.Equal(SpectrometerStatus.Idle, spec.Status);
			Assert.Equal(2500, spec.PixelCount);
			int changes = 0;
			spec.ExposureTimeChanged += (s, e) => changes++;
			spec.AveragingChanged += (s, e) => changes++;
			spec.ExposureTime = 0.2f;
			spec.Averaging = 3;
			// The shared counter only checks the total, so 2 expects one event for each of the two
			// setters.
			Assert.Equal(2, changes);

			SpectrumData data = TestSetup.TakeSpectrum(spec);

			Assert.Equal(2500, data.Spectrum.Length);
			Assert.Equal(0.2f, data.ExposureTime);
			Assert.Equal(3, data.Averaging);
			Assert.True(spec.LoadLevel > 0 && spec.LoadLevel < 1);
			// TakeSpectrum already consumed the only queued spectrum, so a second read throws
			// instead of returning stale data.
			Assert.Throws<InvalidOperationException>(() => spec.GetSpectrumData());
			double[] wavelengths = spec.GetWavelengths();
			Assert.Equal(2500, wavelengths.Length);
			// The wavelengths are expected to follow 300 + 0.15 * pixel, so the last pixel, 2499,
			// gives 300 + 374.85 = 674.85, compared to 6 decimals.
			Assert.Equal(300.0, wavelengths[0], 6);
			Assert.Equal(300.0 + 0.15 * 2499, wavelengths[2499], 6);
		}

		[Fact]
		public void ExposureTimeAndAveragingRangesAreEnforced()
		{
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.ExposureTime = 61f);
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.ExposureTime = 0.0000001f);
			// 60 s is accepted, so the upper limit is inclusive, while 61 s and 1e-7 s fall
			// outside the range.
			spec.ExposureTime = 60f;
			Assert.Equal(60f, spec.ExposureTime);
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.Averaging = 0);
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.Averaging = spec.MaxAveraging + 1);
			// The rejected setters must leave Averaging at its starting value of 1.
			Assert.Equal(1, spec.Averaging);
		}

		[Fact]
		public void RepeatedAndContinuousExposuresRaiseEvents()
		{
			List<ExposureFinishedEventArgs> events = new List<ExposureFinishedEventArgs>();
			spec.ExposureTime = 0.01f;
			// The list is locked because the test thread reads it while ExposureFinished may be
			// raised on another thread.
			spec.ExposureFinished += (s, e) => { lock (events) events.Add(e); };

			spec.StartExposure(3);
			TestSetup.WaitFor(() => { lock (events) return events.Count >= 3; });
			TestSetup.WaitFor(() => spec.Status == SpectrometerStatus.Idle);
			// The pause before the exact count of 3 catches any extra exposure after the requested
			// three.
			System.Threading.Thread.Sleep(100);
			lock (events) Assert.Equal(3, events.Count);
			Assert.All(events, e => Assert.Equal(2500, e.SpectrumData.Spectrum.Length));

			// A count of -1 starts continuous exposures, which run until CancelExposure; -3 is
			// rejected below.
			spec.StartExposure(-1);
			TestSetup.WaitFor(() => { lock (events) return events.Count >= 6; });
			spec.CancelExposure();
			Assert.Equal(SpectrometerStatus.Idle, spec.Status);
			Assert.Equal(0, spec.RemainingExposures);
			int count;
			lock (events) count = events.Count;
			System.Threading.Thread.Sleep(100);
			// One extra event is allowed because an exposure already running when CancelExposure
			// returns may still finish.
			lock (events) Assert.True(events.Count <= count + 1);
			Assert.Throws<ArgumentException>(() => spec.StartExposure(-3));
		}

		[Fact]
		public void HandlerExceptionPutsTheDeviceInErrorWithSpectraQueued()
		{
			spec.ExposureTime = 0.01f;
			spec.StartExposure(-1);
			// With no handler attached, spectra queue up, so at least two are waiting when the
			// throwing handler is added.
			TestSetup.WaitFor(() => spec.AvailableSpectra >= 2);
			InvalidOperationException failure = new InvalidOperationException("Handler failed.");
			spec.ExposureFinished += (s, e) => throw failure;
			TestSetup.WaitFor(() => spec.Status == SpectrometerStatus.Error);
			// Once in Error, GetSpectrumData rethrows the handler's own exception object instead
			// of returning the queued spectra.
			Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => spec.GetSpectrumData()));
		}

		[Fact]
		public void AutoExposureMovesTowardTargetLoadLevel()
		{
			spec.ExposureTime = 0.1f;
			TestSetup.TakeSpectrum(spec);
			float load = spec.LoadLevel;
			Assert.Equal(AutoExposureResults.Changed, spec.AutoExposure());
			// The expected time scales toward a load of 0.8; for example, a measured load of 0.4
			// gives 0.1 * 0.8 / 0.4 = 0.2 s.
			Assert.Equal(0.1f * 0.8f / load, spec.ExposureTime, 4);

			spec.ExposureTime = 0.1f;
			TestSetup.TakeSpectrum(spec);
			spec.AutoExposureMaxTime = 0.15f;
			// The time needed exceeds the 0.15 s cap, so the exposure time is set to the cap and
			// the result is TooLittleLight.
			Assert.Equal(AutoExposureResults.TooLittleLight, spec.AutoExposure());
			Assert.Equal(0.15f, spec.ExposureTime);
			Assert.Throws<ArgumentException>(() => spec.AutoExposureMaxTime = 100f);
		}

		[Fact]
		public void IOPinConfigurationIsKeptPerPin()
		{
			Assert.True(spec.SetIOPinConfiguration(2, SpectrometerIOConfiguration.OutputConstantHigh));
			Assert.Equal(SpectrometerIOConfiguration.OutputConstantHigh, spec.GetIOPinConfiguration(2));
			// Pin 1 was never set and keeps Input; pins 4 and -1 are out of range for both the
			// getter and the setter.
			Assert.Equal(SpectrometerIOConfiguration.Input, spec.GetIOPinConfiguration(1));
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.SetIOPinConfiguration(4, SpectrometerIOConfiguration.Input));
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.GetIOPinConfiguration(-1));
		}

		[Fact]
		public void CheckTemperatureComparesWithCalibrationTemperatures()
		{
			Assert.True(spec.CanReadTemperature);
			Assert.True(spec.CheckTemperature(out bool wavelengths, out bool nonlinearity, out bool dark, out bool sensitivity));
			Assert.True(wavelengths && nonlinearity && dark && sensitivity);
			Assert.Equal(25f, spec.CalibrationTemperatureWavelengths);
		}

		[Fact]
		public void CloseStopsTheDeviceAndOpenRestartsIt()
		{
			// After Close, StartExposure throws; the reopen below leaves Dispose a device it can
			// close again.
			spec.Close();
			Assert.False(spec.IsOpen);
			Assert.Equal(SpectrometerStatus.Closed, spec.Status);
			Assert.Throws<InvalidOperationException>(() => spec.StartExposure());

			spec.Open();
			Assert.True(spec.IsOpen);
			Assert.Equal(2500, TestSetup.TakeSpectrum(spec).Spectrum.Length);
		}
	}
}
