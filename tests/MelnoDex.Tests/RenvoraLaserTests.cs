/*
 * Runs RenvoraLaser and FtdiInterface against a laser attached through StandIns. The tests check
 * identity and features, enabling, output power, modulation modes, temperature control and error
 * text, firmware refusal, failure while opening, the ISP bootloader, removal, and the FTDI port's
 * own commands and EEPROM. The constructor attaches the default laser (firmware 2.10, feature
 * string RTMAC) before each test. Dispose closes the laser and attaches that default again.
 * FailedLaser answers two queries itself through ReadString, and SilentLaser swaps its port for
 * one whose ReadLine always throws.
 */
using System;
using System.Threading;
using MelnoDex;
using Xunit;

namespace MelnoDex.Tests
{
	/// <summary>
	/// RenvoraLaser and FtdiInterface on the stand-in D2XX driver with its laser firmware.
	/// </summary>
	public class RenvoraLaserTests : IDisposable
	{
		/// <summary>
		/// Holds the laser a test opened, so Dispose can close it.
		/// </summary>
		RenvoraLaser laser;

		public RenvoraLaserTests()
		{
			StandIns.Attach("laser", "2.10", "RTMAC");
		}

		public void Dispose()
		{
			if (laser != null) laser.Close();
			StandIns.Attach("laser", "2.10", "RTMAC");
		}

		RenvoraLaser OpenLaser()
		{
			RenvoraLaser[] found = RenvoraLaser.SearchDevices();
			Assert.Single(found);
			laser = found[0];
			laser.Open();
			return laser;
		}

		[Fact]
		public void OpenEnableAndSetPower()
		{
			OpenLaser();
			Assert.Equal("RENVORA Lasersystems", laser.Manufacturer);
			Assert.Equal("NovaPro 532-100", laser.ModelName);
			Assert.Equal("532100123", laser.SerialNo);
			Assert.Equal(532f, laser.Wavelength);
			Assert.Equal(100f, laser.MaxOutputPower);
			Assert.Equal("Round beam, External modulation, Combined mode modulation, Active temperature control", laser.FeatureDescription);
			Assert.Equal(new TimeSpan(12, 34, 0), laser.TotalOperatingTime);

			int changes = 0;
			laser.EnabledChanged += (s, e) => changes++;
			// Enabling raises EnabledChanged once; the status goes from Disabled to TurnOnDelay,
			// which clears within 350 ms.
			Assert.Equal(LightSourceStatusFlags.Disabled, laser.Status);
			laser.Enabled = true;
			Assert.Equal(1, changes);
			Assert.Equal(LightSourceStatusFlags.TurnOnDelay, laser.Status);
			Thread.Sleep(350);
			Assert.Equal((LightSourceStatusFlags)0, laser.Status);

			laser.OutputPower = 55.5f;
			Assert.Equal(55.5f, laser.OutputPower);
			// 101 lies above the MaxOutputPower of 100 and is rejected.
			Assert.Throws<ArgumentOutOfRangeException>(() => laser.OutputPower = 101f);
			laser.Close();
			laser.Open();
			// After Close and Open, Enabled and the 55.5 setting are still reported.
			Assert.True(laser.Enabled);
			Assert.Equal(55.5f, laser.OutputPower);
		}

		[Fact]
		public void OpenRefusesTooOldFirmware()
		{
			StandIns.Attach("laser", "1.00", "RTMAC");
			RenvoraLaser[] found = RenvoraLaser.SearchDevices();
			laser = found[0];
			// Firmware 1.00 is refused with InvalidFirmwareException, and the laser stays closed.
			Assert.Throws<InvalidFirmwareException>(() => laser.Open());
			Assert.False(laser.IsOpen);
		}

		[Fact]
		public void ModulationModesFollowTheFeatures()
		{
			OpenLaser();
			laser.ModulationMode = ModulationModes.ExternalCombined;
			laser.Close();
			laser.Open();
			// ExternalCombined survives a Close and Open. With features RT, the laser starts in
			// InternalConstant, and ExternalAnalog is unavailable and rejected.
			Assert.Equal(ModulationModes.ExternalCombined, laser.ModulationMode);
			laser.Close();

			StandIns.Attach("laser", "2.10", "RT");
			OpenLaser();
			Assert.Equal(ModulationModes.InternalConstant, laser.ModulationMode);
			Assert.False(laser.ModulationModeAvailable(ModulationModes.ExternalAnalog));
			Assert.Throws<ArgumentException>(() => laser.ModulationMode = ModulationModes.ExternalAnalog);
		}

		/// <summary>
		/// A laser that reports a fatal internal error, which the stand-in firmware never does.
		/// </summary>
		class FailedLaser : RenvoraLaser
		{
			/// <summary>
			/// The first argument is the FTDI serial number. ReadString answers "E" and "IE" itself
			/// and passes every other command to the base.
			/// </summary>
			public FailedLaser() : base("FT7A3K9Q", "NovaPro") { }
			public override string ReadString(string command) => command == "E" ? "0x0081" : command == "IE" ? "E17" : base.ReadString(command);
		}

		[Fact]
		public void TemperatureControlAndErrors()
		{
			OpenLaser();
			Assert.True(laser.CanSetTargetTemperature);
			Assert.Equal(30f, laser.MinTemperature);
			Assert.Equal(50f, laser.MaxTemperature);
			// The default laser allows targets from 30 to 50 and starts at 40, already reached.
			Assert.Equal(40f, laser.TargetTemperature);
			Assert.True(laser.TargetTemperatureReached);
			Assert.Throws<ArgumentOutOfRangeException>(() => laser.TargetTemperature = 51f);

			int changes = 0;
			laser.TargetTemperatureChanged += (s, e) => changes++;
			laser.Enabled = true;
			// Lowering the target while enabled raises TargetTemperatureChanged once. Until the
			// head cools, it sets TemperaureTooHigh and its error text; the mask ignores any other
			// flags.
			laser.TargetTemperature = 30f;
			Assert.Equal(1, changes);
			Assert.False(laser.TargetTemperatureReached);
			Assert.Equal(LightSourceStatusFlags.TemperaureTooHigh, laser.Status & LightSourceStatusFlags.TemperaureTooHigh);
			Assert.Equal("laser head temperature too high", laser.OperationErrorString);
			Assert.True(laser.ActualTemperature > 30f);

			// Allows up to 3000 ms for the temperature to settle within 0.5 of 30, after which the
			// error text must be empty.
			TestSetup.WaitFor(() => laser.TargetTemperatureReached, 3000);
			Assert.InRange(laser.ActualTemperature, 29.5f, 30.5f);
			Assert.Equal("", laser.OperationErrorString);
			laser.Close();

			// Without the feature the target cannot be set
			StandIns.Attach("laser", "2.10", "R");
			OpenLaser();
			Assert.False(laser.CanSetTargetTemperature);
			Assert.Throws<InvalidOperationException>(() => laser.TargetTemperature = 35f);
			// FailedLaser is never opened. Its text joins a temperature message and the E17 answer
			// to IE, separated by a comma.
			Assert.Equal("laser head temperature too high, fatal internal error E17", new FailedLaser().OperationErrorString);
		}

		/// <summary>
		/// The laser's port, with a device that never answers.
		/// </summary>
		class SilentPort : FtdiInterface
		{
			public SilentPort(string serialNo) : base(serialNo) { }
			/// <summary>
			/// Every line read fails at once with DeviceCommunicationException.
			/// </summary>
			public override string ReadLine() => throw new DeviceCommunicationException("Timeout while reading from FTDI device.");
		}

		class SilentLaser : RenvoraLaser
		{
			/// <summary>
			/// The constructor replaces the port field with a SilentPort for the same FTDI serial
			/// number; Port exposes that port to the test.
			/// </summary>
			public SilentLaser(string ftdiSerialNo) : base(ftdiSerialNo, "NovaPro") { port = new SilentPort(ftdiSerialNo); }
			public CommunicationInterface Port => port;
		}

		[Fact]
		public void OpenClosesThePortWhenTheDeviceDoesNotAnswer()
		{
			// The serial number comes from SearchDevices, so the port itself can open. Open must
			// then fail on the first answer and leave the port closed.
			SilentLaser silent = new SilentLaser(RenvoraLaser.SearchDevices()[0].FtdiSerialNo);
			Assert.Throws<DeviceCommunicationException>(() => silent.Open());
			Assert.False(silent.Port.IsOpen);
		}

		[Fact]
		public void BootloaderAndRemoval()
		{
			OpenLaser();
			// The bootloader closes the laser, and a later Open must work again.
			laser.StartIspBootloader("1234");
			Assert.False(laser.IsOpen);
			laser.Open();
			Assert.False(laser.CheckDeviceRemoved());
			StandIns.Detach("laser");
			Assert.True(laser.CheckDeviceRemoved());
			Assert.False(laser.IsOpen);
			Assert.Empty(RenvoraLaser.SearchDevices());
		}

		[Fact]
		public void FtdiInterfaceOnItsOwn()
		{
			FtdiInterface.FT_DEVICE_LIST_INFO_NODE[] devices = FtdiInterface.GetDevices();
			Assert.Single(devices);
			// The low 16 bits of ID, 0x6014, equal the ProductId read from the EEPROM below.
			Assert.Equal(0x04036014u, devices[0].ID);
			Assert.Equal(FtdiInterface.FT_DEVICE.FT_DEVICE_232H, devices[0].Type);
			Assert.Throws<DeviceCommunicationException>(() => new FtdiInterface("NOSUCH").Open());

			FtdiInterface port = new FtdiInterface(devices[0].SerialNumber);
			port.Open();
			try
			{
				port.BaudRate = 57600;
				port.WriteLine("DO?");
				Thread.Sleep(10);
				// "0 2.10" has 6 characters, so the 8 waiting bytes include a 2-byte line end. The
				// 10 ms sleep gives the answer time to arrive.
				Assert.Equal(8, port.BytesToRead);
				Assert.Equal("0 2.10", port.ReadLine());
				port.WriteLine("DW?");
				// Purge drops the answer to DW? before it is read, leaving 0 bytes.
				port.Purge();
				Assert.Equal(0, port.BytesToRead);
				port.EventCharLF = true;

				FtdiInterface.FT_PROGRAM_DATA eeprom = port.ReadEeprom();
				Assert.Equal(0x6014, eeprom.ProductId);
				Assert.Equal("NovaPro 532-100", eeprom.Description);
				eeprom.Description = "NovaPro 532-200";
				// The description is written and read back changed, then written back so later
				// tests see the original.
				port.WriteEeprom(eeprom);
				Assert.Equal("NovaPro 532-200", port.ReadEeprom().Description);
				eeprom.Description = "NovaPro 532-100";
				port.WriteEeprom(eeprom);

				port.ResetPort();
				Assert.True(port.IsOpen);
				// ResetPort keeps the port open, but DisconnectReconnectClose closes it, after
				// which EEPROM access throws; the finally block still closes the port if an
				// assertion fails.
				port.DisconnectReconnectClose();
				Assert.False(port.IsOpen);
				Assert.Throws<DeviceCommunicationException>(() => port.ReadEeprom());
			}
			finally
			{
				port.Close();
			}
		}
	}
}
