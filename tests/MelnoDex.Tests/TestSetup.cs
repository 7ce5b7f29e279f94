using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using MelnoDex;
using Xunit;

// The stand-in devices and the calibration folder are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelnoDex.Tests
{
	internal static class TestSetup
	{
		/// <summary>
		/// Calibration files land in a fresh folder, removed when the run ends: LocalApplicationData
		/// follows XDG_DATA_HOME, and Environment.GetFolderPath gives "" for a folder that does not exist.
		/// </summary>
		[ModuleInitializer]
		internal static void PointDataHomeAtTempFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "melnodex-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
			AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(folder, true);
		}

		/// <summary>
		/// Takes one spectrum with no ExposureFinished handler attached, so it stays queued for GetSpectrumData.
		/// </summary>
		internal static SpectrumData TakeSpectrum(ThreadedCalibratedSpectrometer spec)
		{
			spec.StartExposure();
			WaitFor(() => spec.AvailableSpectra > 0 || spec.Status == SpectrometerStatus.Error);
			return spec.GetSpectrumData();
		}

		internal static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!condition())
			{
				if (DateTime.Now > end) throw new TimeoutException("Condition not met in time.");
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// Mean of the values from index start to end, exclusive.
		/// </summary>
		internal static double Mean(float[] data, int start, int end)
		{
			double sum = 0;
			for (int i = start; i < end; i++) sum += data[i];
			return sum / (end - start);
		}
	}
}
