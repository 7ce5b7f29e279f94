/*
 * Tests SpectrometerWrapper through ISpectrometer, where calls return 0 on success and -1 on
 * failure, keeping the failure text for GetLastErrorMessage. Getters return -1 or null while no
 * device is open. The constructor attaches "qstick" and "renvora" through StandIns, and Dispose
 * closes the wrapper and attaches both again, so a test that detaches devices does not affect the
 * next one.
 */
using System;
using System.Threading;
using MelnoDexWrapper;
using Xunit;

namespace MelnoDex.Tests
{
	/// <summary>
	/// SpectrometerWrapper as a COM client calls it, on the stand-in devices.
	/// </summary>
	public class SpectrometerWrapperTests : IDisposable
	{
		readonly ISpectrometer wrapper = new SpectrometerWrapper();

		public SpectrometerWrapperTests()
		{
			StandIns.Attach("qstick", "1.4.5", "203");
			StandIns.Attach("renvora", "1.5.1");
		}

		public void Dispose()
		{
			if (wrapper.IsOpen()) wrapper.Close();
			StandIns.Attach("qstick", "1.4.5", "203");
			StandIns.Attach("renvora", "1.5.1");
		}

		[Fact]
		public void OpenMeasureAndClose()
		{
			Assert.Equal(0, wrapper.Open());
			Assert.True(wrapper.IsOpen());
			Assert.Equal("Qstick", wrapper.GetModelName());
			Assert.Equal("12345", wrapper.GetSerialNo());
			Assert.Equal(0, wrapper.SetExposureTime(0.01f));
			Assert.Equal(0.01f, wrapper.GetExposureTime());
			Assert.Equal(0, wrapper.SetAveraging(2));
			Assert.Equal(2, wrapper.GetAveraging());
			Assert.Equal(10000, wrapper.GetMaxAveraging());
			Assert.True(wrapper.GetMinExposureTime() < 0.01f && wrapper.GetMaxExposureTime() > 1f);

			Assert.Equal(0, wrapper.StartExposure());
			DateTime end = DateTime.Now.AddSeconds(10);
			while (wrapper.GetStatus() != 0 && DateTime.Now < end) Thread.Sleep(5);
			float[] data = wrapper.GetData();
			Assert.Equal(wrapper.GetPixelCount(), data.Length);
			Assert.Equal(data.Length, wrapper.GetWavelengths().Length);
			Assert.InRange(wrapper.GetLoadLevel(), 0.001f, 1f);
			// A second read returns null and records a message instead of throwing.
			Assert.Null(wrapper.GetData());
			Assert.Equal("No data to read.", wrapper.GetLastErrorMessage());

			Assert.Equal(0, wrapper.Close());
			Assert.False(wrapper.IsOpen());
			Assert.Equal(-1, wrapper.GetPixelCount());
			Assert.Null(wrapper.GetModelName());
		}

		[Fact]
		public void FailuresReturnMinusOneWithMessage()
		{
			// Closing a wrapper that was never opened fails with -1.
			Assert.Equal(-1, wrapper.Close());
			StandIns.Detach("qstick");
			StandIns.Detach("renvora");
			Assert.Equal(-1, wrapper.Open());
			Assert.Equal("No spectrometer found.", wrapper.GetLastErrorMessage());

			StandIns.Attach("renvora", "1.5.1");
			// With only "renvora" attached, Open picks it, and the wrapper reports the model as
			// "Qmini".
			Assert.Equal(0, wrapper.Open());
			Assert.Equal("Qmini", wrapper.GetModelName());
			// 100 s exceeds the device's maximum exposure time, so the setter returns -1 and the
			// message explains why.
			Assert.Equal(-1, wrapper.SetExposureTime(100f));
			Assert.Contains("New exposure time is too large", wrapper.GetLastErrorMessage());
		}
	}
}
