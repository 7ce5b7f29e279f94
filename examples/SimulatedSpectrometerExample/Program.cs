using System;
using System.Threading;
using MelnoDex;

// Opens the simulated spectrometer, takes one spectrum and prints what it shows.
SimulatedSpectrometer spec = SimulatedSpectrometer.SearchDevices()[0];
spec.Open();
spec.ExposureTime = 0.1f;
spec.StartExposure();
while (spec.AvailableSpectra == 0) Thread.Sleep(10);
// Fetched only after the wait, so at least one spectrum is queued.
float[] spectrum = spec.GetSpectrum();
double[] wavelengths = spec.GetWavelengths();
int peak = 0;
// The strict comparison keeps the first pixel when several share the maximum.
for (int i = 1; i < spectrum.Length; i++) if (spectrum[i] > spectrum[peak]) peak = i;
Console.WriteLine(spec.DetailedDeviceName + ": " + spec.PixelCount + " pixels, " + wavelengths[0].ToString("F1") + " to " + wavelengths[wavelengths.Length - 1].ToString("F1") + " nm");
Console.WriteLine("Peak " + spectrum[peak].ToString("F3") + " at " + wavelengths[peak].ToString("F1") + " nm");
spec.Close();
