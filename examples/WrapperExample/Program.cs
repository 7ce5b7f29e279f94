using System;
using System.Threading;
using MelnoDexWrapper;

// The COM client's part: open the first spectrometer found, take one exposure, print what it shows.
ISpectrometer spectrometer = new SpectrometerWrapper();
// Any result other than 0 is a failure, and GetLastErrorMessage holds the reason.
if (spectrometer.Open() != 0)
{
	Console.WriteLine("Open failed: " + spectrometer.GetLastErrorMessage());
	return 1;
}
spectrometer.SetExposureTime(0.01f);
spectrometer.StartExposure();
while (spectrometer.GetStatus() > 0) Thread.Sleep(10);
float[] data = spectrometer.GetData();
double[] wavelengths = spectrometer.GetWavelengths();
// GetData gives null when no spectrum could be read. The wavelengths are fetched before this check
// but used only after it.
if (data == null)
{
	Console.WriteLine("No spectrum: " + spectrometer.GetLastErrorMessage());
	return 1;
}
int peak = 0;
for (int i = 1; i < data.Length; i++) if (data[i] > data[peak]) peak = i;
Console.WriteLine(spectrometer.GetDetailedDeviceName() + ": " + spectrometer.GetPixelCount() + " pixels, "
	+ wavelengths[0].ToString("F1") + " to " + wavelengths[wavelengths.Length - 1].ToString("F1"));
Console.WriteLine("Peak " + data[peak].ToString("F3") + " at " + wavelengths[peak].ToString("F1"));
spectrometer.Close();
return 0;
