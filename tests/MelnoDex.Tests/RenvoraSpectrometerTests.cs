/*
 * Runs RenvoraSpectrometer over two transports. For each serial test, RenvoraSerialTests starts
 * the renvora_serial_device program with the port name and a firmware version. It waits for the
 * program's ready line, then talks to it through the COM7 link created in the working folder. Its
 * Open helper closes any previous spectrometer before restarting the program, and Dispose closes
 * the spectrometer and stops the program. RenvoraUsbTests attaches a device through StandIns
 * before each test and again in Dispose; it also reaches the bridge EEPROM and the auxiliary I2C
 * interface directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelnoDex;
using Xunit;

namespace MelnoDex.Tests
{
	/// <summary>
	/// RenvoraSpectrometer on a serial port: the stand-in RENVORA firmware runs on a
	/// pseudo-terminal linked as COM7 in the current folder.
	/// </summary>
	public class RenvoraSerialTests : IDisposable
	{
		/// <summary>
		/// The port name is passed to the device program and is also the relative path of its link,
		/// which StopDevice deletes.
		/// </summary>
		const string Port = "COM7";
		Process device;
		RenvoraSpectrometer spec;

		void StartDevice(string version)
		{
			// Any program still running is stopped first, so only one device holds the link.
			StopDevice();
			device = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "renvora_serial_device"), Port + " " + version)
			{
				RedirectStandardOutput = true,
				WorkingDirectory = Directory.GetCurrentDirectory(),
			});
			// Blocks until the program prints ready, so Open does not run before the link exists.
			Assert.Equal("ready", device.StandardOutput.ReadLine());
		}

		void StopDevice()
		{
			if (device == null) return;
			// Kill and WaitForExit come before the delete, so the link is removed only after the
			// program has ended.
			device.Kill();
			device.WaitForExit();
			File.Delete(Port);
			device = null;
		}

		RenvoraSpectrometer Open(string version)
		{
			// The earlier spectrometer is closed before its device program is killed.
			if (spec != null) spec.Close();
			StartDevice(version);
			spec = new RenvoraSpectrometer(Port);
			spec.Open();
			return spec;
		}

		public void Dispose()
		{
			if (spec != null) spec.Close();
			StopDevice();
		}

		[Fact]
		public void OpenReadsTheDeviceAndMeasures()
		{
			Open("1.5.1");
			Assert.True(spec.IsOpen);
			Assert.Equal("Qmini", spec.ModelName);
			Assert.Equal("99", spec.SerialNo);
			Assert.Equal("ID0202", spec.ModelID);
			Assert.Equal("RENVORA Selbetor", spec.Manufacturer);
			// Without offset adjustment the dark pixels stay in the spectrum
			Assert.Equal(2560, spec.PixelCount);
			Assert.Equal(0.00001f, spec.MinExposureTime);
			Assert.True(spec.DefaultCalibrationUsed);
			spec.ExposureTime = 0.005f;
			// 11 s is above the accepted range on this device, while 0.005 s is taken.
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.ExposureTime = 11f);
			SpectrumData data = TestSetup.TakeSpectrum(spec);
			Assert.Equal(2560, data.Spectrum.Length);
			Assert.InRange(spec.Temperature, 25f, 27f);
			Assert.True(spec.CheckTemperature());
			Assert.False(spec.CheckDeviceRemoved());
			spec.Close();
			Assert.False(spec.IsOpen);
		}

		[Fact]
		public void OpenRefusesTooOldFirmware()
		{
			StartDevice("1.2.0");
			spec = new RenvoraSpectrometer(Port);
			Assert.Throws<FirmwareTooOldException>(() => spec.Open());
			Assert.False(spec.IsOpen);
		}

		[Fact]
		public void RepeatedAndContinuousExposuresInBothProtocols()
		{
			// Each pass restarts the program with that firmware version.
			foreach (string version in new[] { "1.3.3", "1.5.1" })
			{
				Open(version);
				spec.ExposureTime = 0.002f;
				spec.Averaging = 2;
				spec.ProcessingSteps = SpectrometerProcessing.AdjustOffset;
				List<SpectrumData> spectra = new List<SpectrumData>();
				spec.ExposureFinished += (s, e) => { lock (spectra) spectra.Add(e.SpectrumData); };
				spec.StartExposure(3);
				TestSetup.WaitFor(() => { lock (spectra) return spectra.Count >= 3; });
				// After 3 spectra, the status must return to Idle with no exposures left; each
				// spectrum carries averaging 2 and a mean near zero over 0..100.
				TestSetup.WaitFor(() => spec.Status == SpectrometerStatus.Idle);
				Assert.Equal(0, spec.RemainingExposures);
				lock (spectra) Assert.All(spectra, d => Assert.Equal(2, d.Averaging));
				lock (spectra) Assert.All(spectra, d => Assert.InRange(TestSetup.Mean(d.Spectrum, 0, 100), -30, 30));

				// -1 starts exposures that run until cancelled. Waiting for 6 in all means 3 more
				// arrived, and CancelExposure must leave the status Idle at once.
				spec.StartExposure(-1);
				TestSetup.WaitFor(() => { lock (spectra) return spectra.Count >= 6; });
				spec.CancelExposure();
				Assert.Equal(SpectrometerStatus.Idle, spec.Status);
			}
		}

		[Fact]
		public void IOPinsAndTrigger()
		{
			Open("1.3.0");
			// Firmware 1.3.0 refuses pin 0 as a pulsed output, and 1.3.3 accepts it. With pin 1
			// constant-high, IOPins is 0x2, and pin 4 is out of range.
			Assert.False(spec.SetIOPinConfiguration(0, SpectrometerIOConfiguration.OutputPulsedDuringExposure));
			Open("1.3.3");
			Assert.True(spec.SetIOPinConfiguration(0, SpectrometerIOConfiguration.OutputPulsedDuringExposure));
			Assert.True(spec.SetIOPinConfiguration(1, SpectrometerIOConfiguration.OutputConstantHigh));
			Assert.Equal(0x2, spec.IOPins);
			Assert.Throws<ArgumentOutOfRangeException>(() => spec.SetIOPinConfiguration(4, SpectrometerIOConfiguration.Input));

			spec.ExternalTriggerSource = 1;
			spec.TriggerOption = SpectrometerTriggerOptions.HardwareTriggered;
			spec.ExternalTriggerRisingEdge = false;
			spec.UseExternalTrigger = true;
			// With trigger source 1 while pin 1 is still an output, starting throws
			// InvalidOperationException; once pin 1 is an input, the exposure waits for the
			// trigger.
			Assert.Throws<InvalidOperationException>(() => spec.StartExposure());
			spec.SetIOPinConfiguration(1, SpectrometerIOConfiguration.Input);
			spec.StartExposure();
			Assert.Equal(SpectrometerStatus.WaitingForTrigger, spec.Status);
			spec.CancelExposure();
			// Trigger source 4 is rejected with ArgumentException.
			Assert.Throws<ArgumentException>(() => spec.ExternalTriggerSource = 4);

			// The settings are read back from the device on the next Open
			spec.Close();
			spec.Open();
			Assert.Equal(1, spec.ExternalTriggerSource);
			Assert.Equal(SpectrometerTriggerOptions.HardwareTriggered, spec.TriggerOption);
			Assert.False(spec.ExternalTriggerRisingEdge);
			Assert.True(spec.UseExternalTrigger);
			Assert.Equal(SpectrometerIOConfiguration.OutputPulsedDuringExposure, spec.GetIOPinConfiguration(0));
		}

		[Fact]
		public void CalibrationPagesInDeviceMemory()
		{
			Open("1.5.1");
			// Restoring is not offered until a factory page is saved and the device is reopened.
			Assert.False(spec.CanRestoreFactoryCalibration);
			spec.WavelengthCoefficients = new double[] { 200, 0.4, 0, 0 };
			spec.SaveFactoryCalibration();
			spec.WavelengthCoefficients = new double[] { 210, 0.4, 0, 0 };
			spec.UserData = new byte[] { 5, 6 };
			spec.SaveUserCalibration();

			// Data 2 bytes short of the 63 pages of 1023 bytes: with the 4-byte length it does not
			// fit, and the saved calibration stays. Without sensitivity data the file has the
			// device's size.
			spec.SensitivityCalibration = null;
			string file = Path.GetTempFileName();
			spec.SaveUserCalibrationToFile(file);
			// 63 × 1023 = 64449 bytes of pages; with a 1000-byte file, this gives 64449 − 2 − 998
			// = 63449 bytes of user data.
			spec.UserData = new byte[63 * 1023 - 2 - (new FileInfo(file).Length - 2)];
			File.Delete(file);
			// The failed save throws DeviceMemoryFullException. After a reopen, the coefficient is
			// still 210 and the user data is still {5, 6}.
			Assert.Throws<DeviceMemoryFullException>(() => spec.SaveUserCalibration());

			spec.Close();
			spec.Open();
			Assert.True(spec.CanRestoreFactoryCalibration);
			Assert.Equal(210.0, spec.WavelengthCoefficients[0]);
			Assert.Equal(new byte[] { 5, 6 }, spec.UserData);
			// With only the first flag set, the wavelength coefficients return to the factory 200.
			spec.RestoreFactoryCalibration(true, false, false, false);
			Assert.Equal(200.0, spec.WavelengthCoefficients[0]);
		}

		[Fact]
		public void ResetsBootloaderAndDebugOpen()
		{
			Open("1.5.1");
			spec.ExposureTime = 0.02f;
			spec.Reset();
			spec.DeviceReset();
			// The exposure time set before Reset and DeviceReset is still 0.02 afterwards.
			Assert.Equal(0.02f, spec.ExposureTime);
			spec.Close();
			spec.Open();
			Assert.Equal(2560, TestSetup.TakeSpectrum(spec).Spectrum.Length);
			// The bootloader closes the spectrometer; OpenForDebug opens it again and reads the
			// pixel count.
			spec.StartIspBootloader(77);
			Assert.False(spec.IsOpen);
			spec.OpenForDebug();
			Assert.True(spec.IsOpen);
			Assert.Equal(2560, spec.PixelCount);
		}
	}
}

namespace MelnoDex.Tests
{
	/// <summary>
	/// RenvoraSpectrometer behind the FT232H bridge on the stand-in WinUSB host.
	/// </summary>
	public class RenvoraUsbTests : IDisposable
	{
		RenvoraSpectrometer spec;

		public RenvoraUsbTests()
		{
			// The USB device is attached with firmware 1.5.1.
			StandIns.Attach("renvora", "1.5.1");
		}

		public void Dispose()
		{
			if (spec != null) spec.Close();
			StandIns.Attach("renvora", "1.5.1");
		}

		RenvoraSpectrometer OpenFirst()
		{
			RenvoraSpectrometer[] found = RenvoraSpectrometer.SearchDevices();
			Assert.Single(found);
			spec = found[0];
			spec.Open();
			return spec;
		}

		[Fact]
		public void SearchOpenAndMeasureThroughTheBridge()
		{
			RenvoraSpectrometer[] found = RenvoraSpectrometer.SearchDevices();
			Assert.Single(found);
			// Identity is already available from SearchDevices, before Open.
			Assert.Equal("Qmini", found[0].ModelName);
			Assert.Equal("99", found[0].SerialNo);
			Assert.Equal("ID0202", found[0].ModelID);
			spec = found[0];
			spec.Open();
			spec.ExposureTime = 0.003f;
			spec.ProcessingSteps = SpectrometerProcessing.AdjustOffset;
			SpectrumData data = TestSetup.TakeSpectrum(spec);
			// With AdjustOffset, the spectrum has 2500 pixels, 60 fewer than the 2560 seen over
			// serial without it.
			Assert.Equal(2500, data.Spectrum.Length);
			Assert.InRange(TestSetup.Mean(data.Spectrum, 0, 100), -30, 30);
		}

		/// <summary>
		/// Shows the link that the spectrometer's commands lock.
		/// </summary>
		class LinkSpectrometer : RenvoraSpectrometer
		{
			public LinkSpectrometer(string devicePath) : base(devicePath) { }
			/// <summary>
			/// Exposes the protected ftdi field, the object that the spectrometer's commands lock.
			/// </summary>
			public object Link => ftdi;
		}

		[Fact]
		public void AuxInterfaceReachesTheI2CPeripheral()
		{
			// Takes the first path from GetUsbDevicePaths for the spectrometer's interface class;
			// this.spec keeps the object so Dispose closes it.
			LinkSpectrometer spec = new LinkSpectrometer(WinUsbInterface.GetUsbDevicePaths(null, RenvoraSpectrometer.InterfaceClassGuid)[0]);
			this.spec = spec;
			spec.Open();
			// Address 0x50 answers a search and 0x51 does not.
			Assert.True(spec.AuxInterfaceSearch(0x50));
			Assert.False(spec.AuxInterfaceSearch(0x51));
			CommunicationInterface aux = spec.AuxInterface;
			aux.DeviceAddress = 0x50;
			// Each write starts with 0x10. The three bytes written after it are read back after a
			// second write of 0x10 alone.
			aux.Write(new byte[] { 0x10, 0xA1, 0x0A, 0x12 });
			aux.Write(new byte[] { 0x10 });
			byte[] read = new byte[3];
			aux.Read(read, 3);
			Assert.Equal(new byte[] { 0xA1, 0x0A, 0x12 }, read);
			aux.DeviceAddress = 0x51;
			// A write to the absent address 0x51 throws InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => aux.Write(new byte[] { 0 }));

			// The clock setting waits while another command holds the link
			DateTime released = DateTime.MaxValue;
			ManualResetEventSlim holding = new ManualResetEventSlim();
			// released starts at MaxValue, so the assertion passes only if the clock setter
			// waited. The holder signals after taking the lock, sleeps 200 ms, records the time
			// and releases it.
			Thread holder = new Thread(() => { lock (spec.Link) { holding.Set(); Thread.Sleep(200); released = DateTime.Now; } });
			holder.Start();
			holding.Wait();
			// Setting the clock frequency must block until the other thread leaves the lock.
			spec.AuxInterfaceClockFrequency = 400;
			Assert.True(DateTime.Now >= released);
		}

		[Fact]
		public void BridgeEepromIsReadWrittenAndErased()
		{
			string path = WinUsbInterface.GetUsbDevicePaths(null, RenvoraSpectrometer.InterfaceClassGuid)[0];
			// The bridge is opened directly on the same device path, without the spectrometer.
			FtdiWinUsbInterface bridge = new FtdiWinUsbInterface(path);
			bridge.Open();
			try
			{
				FT232H_EepromStructure eeprom = new FT232H_EepromStructure();
				bridge.ReadEeprom(eeprom);
				// After description, power and wakeup are changed and written, a second structure
				// read back must show all three.
				Assert.True(eeprom.DataValid);
				Assert.Equal("Qmini", eeprom.Description);
				Assert.Equal("QM00099", eeprom.SerialNumber);
				eeprom.Description = "Qmini2";
				eeprom.MaxPower = 200;
				eeprom.RemoteWakeup = true;
				bridge.WriteEeprom(eeprom);

				FT232H_EepromStructure again = new FT232H_EepromStructure();
				bridge.ReadEeprom(again);
				Assert.True(again.DataValid);
				Assert.Equal("Qmini2", again.Description);
				Assert.Equal(200, again.MaxPower);
				Assert.True(again.RemoteWakeup);

				// 45 characters would reach the checksum word
				eeprom.Description = new string('Q', 45 - eeprom.Manufacturer.Length - eeprom.SerialNumber.Length);
				Assert.Throws<ArgumentException>(() => bridge.WriteEeprom(eeprom));
				eeprom.Description = "Qmini2";

				// An erased image (all words 0xFFFF) reads as invalid
				bridge.EraseEeprom();
				bridge.ReadEeprom(again);
				Assert.False(again.DataValid);
				// After the erase, writing the kept structure makes the image valid again. A new
				// structure that was never read is refused with InvalidOperationException.
				bridge.WriteEeprom(eeprom);
				bridge.ReadEeprom(again);
				Assert.True(again.DataValid);
				Assert.Throws<InvalidOperationException>(() => bridge.WriteEeprom(new FT232H_EepromStructure()));
			}
			finally
			{
				// Closes the bridge even when an assertion fails.
				bridge.Close();
			}
		}

		[Fact]
		public void RemovalIsDetected()
		{
			OpenFirst();
			Assert.False(spec.CheckDeviceRemoved());
			StandIns.Detach("renvora");
			// After Detach, CheckDeviceRemoved must report the loss, close the spectrometer and
			// leave search results empty.
			Assert.True(spec.CheckDeviceRemoved());
			Assert.False(spec.IsOpen);
			Assert.Empty(RenvoraSpectrometer.SearchDevices());
		}
	}
}
