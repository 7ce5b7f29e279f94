/*
 * Drives a USB spectrometer over fixed 64-byte frames: SearchDevices finds device paths by
 * vendor/product strings and an interface GUID, the constructor reads descriptor strings, and Open
 * queries model, firmware version and sensor layout before starting the threaded base class.
 * Commands and queries go through WriteCommand, WriteInteger, ReadInteger, ReadString, WriteData
 * and ReadData, which lock the usb object, send one or more frames and check the reply in
 * ReceiveFrame. The acquisition thread polls the device status and either reads a self-describing
 * spectrum block (firmware 5.0.0 and up) or raw 16/32-bit counts, queuing SpectrumData for
 * GetSpectrumData. Calibration data lives in checksummed 4096-byte pages, factory from page 0 and
 * user from page 64. The send helpers throw while isOpen is false, so Open or OpenForDebug must
 * run before device queries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace MelnoDex
{
	/// <summary>
	/// Driver for the Qstick spectrometer family
	/// </summary>
	public class Qstick : ThreadedCalibratedSpectrometer
	{
		#region Device discovery, Constructor and Open()

		/// <summary>
		/// Firmware versions are packed as major*65536 + minor*256 + patch, the same way Open
		/// builds versioncode; "1.4.2" gives 65536 + 1024 + 2 = 66562.
		/// </summary>
		private const int MinFirmwareVersionRequired = (1 << 16) + (4 << 8) + 2;		// 66562
		private const int MinFirmwareWithBootloader = (1 << 16) + (2 << 8) + 7;
		/// <summary>
		/// Packed value for 5.0.0; from this version on the device sends processed spectra with a
		/// header, read in threadReadStatusAndData and GetSpectrumData.
		/// </summary>
		private const int MinFirmwareOnBoardProcessing = 5 << 16;
		/// <summary>
		/// Open rejects any model number not in this list; the two named IDs also enable the sample
		/// temperature sensor.
		/// </summary>
		protected int[] supportedDeviceIDs = new int[] { 203, freshDetectModelID, tailorScanModelID };
		private const int freshDetectModelID = 6202;						// 0x183a
		private const int tailorScanModelID = 6205;							// 0x183d

		/// <summary>
		/// Each string is passed in turn to GetUsbDevicePaths together with InterfaceClassGuid, so
		/// a device matching several entries could be listed once per match.
		/// </summary>
		private static string[] VendorProductIDs = new string[] { "Vid_276E&Pid_90CD", "Vid_276E&Pid_E001", "Vid_276E&Pid_E002" };
		/// <summary>
		/// GUID for setting in the device manufacturer
		/// </summary>
		public static Guid InterfaceClassGuid = new Guid("{061C8487-23FF-439F-9771-62B45BB64B39}");

		/// <summary>
		/// Searches for devices of the Qstick family
		/// </summary>
		/// <returns>An array of Qstick objects; the objects are not yet opened.</returns>
		public static Qstick[] SearchDevices()
		{
			// Devices whose constructor left ModelName empty are skipped, which includes those
			// reporting a serial number below 9.
			List<Qstick> devices = new List<Qstick>();
			foreach (string VendorProductID in VendorProductIDs)
			{
				string[] paths = WinUsbInterface.GetUsbDevicePaths(VendorProductID, InterfaceClassGuid);
				foreach (string path in paths)
				{
					Qstick dev = new Qstick(path);
					if (dev.ModelName != "")
					{
						devices.Add(dev);
					}
				}
			}
			return devices.ToArray();
		}

		/// <summary>
		/// Kept so CheckDeviceRemoved can look for the same path among the currently enumerated
		/// devices.
		/// </summary>
		private string devicePath;
		protected WinUsbInterface usb;
		/// <summary>
		/// Numeric model parsed from the GetModelID reply in Open; zero until Open has run.
		/// </summary>
		protected int model;
		/// <summary>
		/// Packed firmware version set in Open and compared against the Min* constants and inline
		/// packed versions throughout the class.
		/// </summary>
		private int versioncode;

		/// <summary>
		/// Creates a new Qstick object
		/// </summary>
		/// <param name="DevicePath">The path returned from SearchDevices()</param>
		public Qstick(string DevicePath)
		{
			// Only the USB descriptor strings are read here; the device itself is not opened
			// unless the descriptor carries no serial number.
			this.usb = new WinUsbInterface(DevicePath);
			this.modelName = usb.Product;
			if (modelName == "Qstick spectrometer") modelName = "Qstick";
			this.manufacturer = usb.Manufacturer;
			this.serialNo = usb.SerialNumber;
			this.devicePath = DevicePath;
			this.maxAveraging = 10000;
			this.numIOPins = 0;
			// With no serial number in the descriptor, the device is opened briefly to ask the
			// firmware for it; any failure, including a non-numeric serial that makes Int32.Parse
			// throw, is swallowed and the connection is closed again below.
			if (modelName != "" && serialNo == "")
			{
				try
				{
					usb.Open();
					isOpen = true;
					this.serialNo = ReadString(CommandCodes.GetSerialNo);
					// A numeric serial below 9 clears modelName, which makes SearchDevices drop
					// this device.
					if (Int32.Parse(serialNo) < 9) modelName = "";
				}
				catch
				{
				}
				usb.Close();
				isOpen = false;
			}
		}

		/// <summary>
		/// The device path as returned by SearchDevices()
		/// </summary>
		public string DevicePath { get { return devicePath; } }

		/// <summary>
		/// Checks if the device is already opened by the application
		/// </summary>
		/// <param name="OtherDevice">Another Qstick</param>
		/// <returns>True if this and the other Qstick have the same serial number</returns>
		public override bool IsSameDeviceAs(Device OtherDevice)
		{
			// Comparison is by serial number only, so two objects for the same device path or two
			// paths with equal serials count as the same device.
			if (OtherDevice == null) throw new NullReferenceException();
			if (!(OtherDevice is Qstick)) return false;
			return (OtherDevice as Qstick).SerialNo == serialNo;
		}

		/// <summary>
		/// Stays true unless the firmware reports a maximum averaging above 1; while true,
		/// averaging is done on the host by summing repeated single exposures.
		/// </summary>
		private bool oldAveraging = true;
		private bool canReadTemperature = true;

		/// <summary>
		/// Opens the connection to the spectrometer and sets the device into idle state; throws an exception on error
		/// </summary>
		public override void Open()
		{
			// Every frame built by the helpers below is frameSize bytes, so a pipe with any other
			// packet size is refused before anything is sent.
			if (usb.PacketSize != frameSize) throw new DeviceCommunicationException("Invalid packet size");

			// Closing first sends Bye on an existing connection, so a repeated Open starts from a
			// fresh connection.
			Close();
			lock (usb)
			{
				usb.Open();
				isOpen = true;
			}
			try
			{
				string id = "";
				try
				{
					// The reply is expected to start with two characters before the digits,
					// matching the "ID" prefix that ModelID produces; any read or parse error is
					// reported as an unresponsive device.
					id = ReadString(CommandCodes.GetModelID);
					model = Int32.Parse(id.Substring(2), System.Globalization.CultureInfo.InvariantCulture);
				}
				catch (Exception ex)
				{
					throw new DeviceNotFoundException("Device does not respond (" + ex.Message + ").");
				}
				if (Array.IndexOf<int>(supportedDeviceIDs, model) < 0) throw new DeviceNotFoundException("Device " + id + " not supported.");

				string[] sw = SoftwareVersion.Split('.');
				if (sw.Length != 3) throw new DeviceCommunicationException("Can't parse firmware version");
				// Example: "1.4.2" becomes 1*65536 + 4*256 + 2 = 66562; the major part is parsed
				// with the current culture, the others with the invariant culture.
				versioncode = Int32.Parse(sw[0]) * (1 << 16) + Int32.Parse(sw[1], System.Globalization.CultureInfo.InvariantCulture) * (1 << 8) + Int32.Parse(sw[2], System.Globalization.CultureInfo.InvariantCulture);
				// Versions from 1.2.7 up to below 1.4.2 are refused, while versions older than
				// 1.2.7 pass this check and get the settings patch below.
				if ((versioncode >= MinFirmwareWithBootloader) && (versioncode < MinFirmwareVersionRequired)) throw new FirmwareTooOldException("The device firmware version " + SoftwareVersion + " is too old for this driver.");
				// Packed 1.2.0 is 66048; older firmware cannot report its temperature, which
				// CanReadTemperature and the acquisition thread honour.
				if (versioncode < (1 << 16) + (2 << 8) + 0) canReadTemperature = false;
				if (versioncode < MinFirmwareWithBootloader)
				{
					// For firmware older than 1.2.7, setting 13 is forced to 0xFFFF; Array.Resize
					// pads with zeros or truncates to exactly 19 entries before writing back.
					int[] Settings = ReadSettings(0x67cf);
					if (Settings[13] != 0xFFFF)
					{
						Settings[13] = 0xFFFF;
						Array.Resize<int>(ref Settings, 19);
						WriteSettings(0x67cf, Settings);
					}
				}

				numRealPixels = ReadInteger(CommandCodes.GetPixelCount);
				numDataValues = ReadInteger(CommandCodes.GetDataCount);
				firstDarkPixel = ReadInteger(CommandCodes.GetFirstDarkPixel);
				numDarkPixels = ReadInteger(CommandCodes.GetNumDarkPixels);
				firstRealPixel = ReadInteger(CommandCodes.GetFirstPixel);
				mirrorSpectrum = (ReadInteger(CommandCodes.GetMirrorSpectrum) != 0);
				// All three step sets below are fixed; for firmware from 1.4.1 the device may add
				// the bits masked by 0x180 to the current steps.
				availableProcessingSteps = SpectrometerProcessing.AdjustOffset | SpectrometerProcessing.CorrectNonlinearity | SpectrometerProcessing.SubtractDark | SpectrometerProcessing.NormalizeExposureTime | SpectrometerProcessing.SensitivityCalibration | SpectrometerProcessing.SensitivitySmoothing | SpectrometerProcessing.ScaleTo16BitRange;
				defaultProcessingSteps = SpectrometerProcessing.AdjustOffset | SpectrometerProcessing.CorrectNonlinearity | SpectrometerProcessing.SubtractDark | SpectrometerProcessing.NormalizeExposureTime;
				processingSteps = SpectrometerProcessing.AdjustOffset | SpectrometerProcessing.CorrectNonlinearity | SpectrometerProcessing.SubtractDark | SpectrometerProcessing.NormalizeExposureTime;
				if (versioncode >= (1 << 16) + (4 << 8) + 1) processingSteps |= (SpectrometerProcessing)(ReadInteger(CommandCodes.GetProcessingSteps) & 0x180);
				// The device reports times in microseconds; multiplying by 0.000001 stores
				// seconds, e.g. 1500 becomes 0.0015 s.
				minExposureTime = ReadInteger(CommandCodes.GetMinExposureTime) * 0.000001f;
				maxExposureTime = ReadInteger(CommandCodes.GetMaxExposureTime) * 0.000001f;
				// A device that rejects GetMaxAveraging or reports at most 1 keeps host-side
				// averaging and the maxAveraging of 10000 set in the constructor.
				try
				{
					if (ReadInteger(CommandCodes.GetMaxAveraging) > 1)
					{
						oldAveraging = false;
						maxAveraging = ReadInteger(CommandCodes.GetMaxAveraging);
					}
				}
				catch
				{
				}
				// Goes through the property setter, so on device-side averaging the value 1 is
				// also written to the device.
				Averaging = 1;
				exposureTime = ReadInteger(CommandCodes.GetExposureTime) * 0.000001f;
				InitializePort();
				maxCcdValue = ReadInteger(CommandCodes.GetMaxDataValue);

				// Two bytes per data value, matching the 16-bit spectrum format read by the
				// acquisition thread.
				threadBuffer = new byte[numDataValues * 2];
				threadNumValues = numDataValues;
				threadSpecBuffer = new float[threadNumValues];
				threadExposureTime = 0;
				base.Open();
				WriteCommand(CommandCodes.Reset);
				// Must follow base.Open and the Reset command, because LoadCalibration refuses to
				// run unless the status is Idle.
				LoadUserCalibration();
				// processingSteps already equals itself, so nothing is sent; the call is still
				// needed because the setter derives pixelCount from the AdjustOffset bit.
				ProcessingSteps = processingSteps;
				try
				{
					// ReadCalibrPages returns null when the first factory page fails its checksum,
					// which disables RestoreFactoryCalibration.
					canRestoreFactoryCalibration = (ReadCalibrPages(CalibrFactoryStartPage) != null);
				}
				catch
				{
					canRestoreFactoryCalibration = false;
				}
				if (CanUseSensitivityCalibration) CalculateSensitivitySmoothing();
			}
			catch
			{
				// Any failure during setup closes the connection before the exception is passed
				// on, leaving the object closed.
				Close();
				throw;
			}
		}

		/// <summary>
		/// Resets the spectrometer; the connection to the device remains open.
		/// </summary>
		public void Reset()
		{
			// The short wait and purge under the lock discard pending reply frames so the
			// following commands see only their own responses.
			lock (usb)
			{
				Thread.Sleep(10);
				usb.Purge();
			}
			CancelExposure();
			WriteCommand(CommandCodes.Reset);
		}

		/// <summary>
		/// Resets the spectrometer and closes the connection to the device.
		/// </summary>
		public override void Close()
		{
			// The status is set to Closed before the lock is taken, so the acquisition thread
			// stops even if the connection is not open.
			SetStatus(SpectrometerStatus.Closed);
			if (isOpen) lock (usb)
			{
				try
				{
					// Errors on Bye are ignored so the USB handle is closed even on a device that
					// no longer answers.
					WriteCommand(CommandCodes.Bye);
				}
				catch
				{
				}
				this.usb.Close();
				isOpen = false;
			}
		}

		/// <summary>
		/// Checks if the connection to the device still exists
		/// </summary>
		/// <returns>True when removed</returns>
		public override bool CheckDeviceRemoved()
		{
			if (!isOpen) return false;
			// A null vendor/product filter lists every device with this interface GUID; the device
			// counts as present as long as its stored path is among them.
			foreach (string DevicePath in WinUsbInterface.GetUsbDevicePaths(null, InterfaceClassGuid))
			{
				if (DevicePath == devicePath) return false;
			}
			SetStatus(SpectrometerStatus.Closed);
			usb.Close();
			isOpen = false;
			return true;
		}

		/// <summary>
		/// Opens the connection to the device. Throws no exception and executes no reset if opened already. For debugging purposes only.
		/// </summary>
		public void OpenForDebug()
		{
			try
			{
				Open();
			}
			catch
			{
				// When the normal Open fails, the connection is opened without model, firmware or
				// layout checks, so pixel counts and buffers may be left unset.
				lock (usb)
				{
					usb.Open();
					base.Open();
					isOpen = true;
					try
					{
						Reset();
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Starts the device firmware's update mode
		/// </summary>
		/// <param name="password">The firmware update password</param>
		public void StartBootloader(int password)
		{
			if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
			// Status goes to Closed first because the device stops answering normal commands once
			// the update mode starts.
			SetStatus(SpectrometerStatus.Closed);
			WriteInteger(CommandCodes.StartFirmwareUpdate, password);
			lock (usb)
			{
				usb.Close();
				isOpen = false;
			}
		}

		#endregion Device discovery, Constructor and Open()

		#region Debug and test functions
		/// <summary>
		/// Resets the device (not to confuse with the Reset() command that resets the USB connection); for debugging purpose only
		/// </summary>
		public void DeviceReset()
		{
			WriteCommand(CommandCodes.SystemReset);
		}

		/// <summary>
		/// For debugging purpose only
		/// </summary>
		public int DebugValue
		{
			get
			{
				try
				{
					return ReadInteger(CommandCodes.GetDebugValue);
				}
				catch
				{
					return -1;
				}
			}
			set
			{
				// Writes are skipped for the freshDetect model; the getter returns -1 whenever the
				// device rejects the query.
				if (model != freshDetectModelID) WriteInteger(CommandCodes.SetDebugValue, value);
			}
		}

		/// <summary>
		/// For debugging purpose only. Writes random data into calibration pages and reads them back; throws an exception if the readback failed
		/// </summary>
		/// <param name="QuickTest">If false, 126 pages. Otherwise 3 pages.</param>
		public void TestCalibrationMemory(bool QuickTest)
		{
			// Seeding with 0 here and again before the readback makes both loops produce the same
			// byte sequence for comparison.
			Random random = new Random(0);
			byte[] data = new byte[CalibrPageSize];
			int incr = 1;
			// A step of 62 tests pages 0, 62 and 124; a step of 1 tests pages 0 to 125. Both cover
			// the factory and user calibration areas, whose contents are overwritten by random
			// data.
			if (QuickTest) incr = 62;
			for (int i = 0; i < 126; i += incr)
			{
				random.NextBytes(data);
				try
				{
					WriteData(CommandCodes.SetCalibrationData, i, data);
				}
				catch (Exception ex)
				{
					throw new Exception(ex.Message + " while reading page " + i);
				}
			}
			random = new Random(0);
			for (int i = 0; i < 126; i += incr)
			{
				random.NextBytes(data);
				// The pauses surround each read of a page; the write loop has none.
				Thread.Sleep(20);
				byte[] Read;
				try
				{
					Read = ReadData(CommandCodes.GetCalibrationData, i);
				}
				catch (Exception ex)
				{
					throw new Exception(ex.Message + " while reading page " + i);
				}
				Thread.Sleep(20);
				if (Read.Length < data.Length)
				{
					throw new Exception("Size of returned calibration page is " + Read.Length + ", but should be " + data.Length);
				}
				for (int j = 0; j < data.Length; j++)
				{
					if (Read[j] != data[j])
					{
						throw new Exception("Wrong data in calibration page " + i + " at pos. " + j + ": " + Read[j] + " instead of " + data[j]);
					}
				}
			}
		}
		#endregion Debug and test functions

		#region Device infos
		/// <summary>
		/// The device hardware version
		/// </summary>
		public override string HardwareVersion { get { return ReadString(CommandCodes.GetHardwareVersion); } }

		/// <summary>
		/// The firmware version
		/// </summary>
		public override string SoftwareVersion { get { return ReadString(CommandCodes.GetSoftwareVersion); } }

		/// <summary>
		/// The device model 
		/// </summary>
		public override string ModelID { get { return "ID" + model.ToString("0000", System.Globalization.CultureInfo.InvariantCulture); } }

		/// <summary>
		/// Returns true if the device has firmware v1.2.0 or higher
		/// </summary>
		public override bool CanReadTemperature { get { return canReadTemperature; } }

		/// <summary>
		/// Read the device temperature from the firmware
		/// </summary>
		public override float Temperature
		{
			get
			{
				float value;
				lock (usb)
				{
					value = calcTemperature(ReadInteger(CommandCodes.GetTemperature));
				}
				return value;
			}
		}

		/// <summary>
		/// Calculate the temperature from the sensor's ad-value
		/// </summary>
		private float calcTemperature(int adval)
		{
			// The 10-bit reading is scaled to a voltage, turned into a resistance, then into
			// degrees Celsius through a logarithmic formula. For readings of about 930 and above
			// vkty reaches 3.0, so rkty becomes infinite or negative and the result is not a
			// finite temperature.
			float vkty = (float)adval / 1023 * 3.3f; //Vkty
			float rkty = 10000 * vkty / (3.0f - vkty); //Rkty
			return 1007747f / (3380f + (float)Math.Log(rkty / 10000) * 298.15f) - 273.15f;
		}

		/// <summary>
		/// Checks if device is within temperature limits for factory calibration
		/// </summary>
		public override bool CheckTemperature(out bool wavelengths, out bool nonlinearity, out bool darkSpectra, out bool sensitivity)
		{
			float temp = Temperature;
			// A NaN calibration temperature means none was recorded and the check passes; dark
			// spectra allow less than 12 K difference, the other calibrations less than 20 K.
			wavelengths = Single.IsNaN(calibrationTemperatureWavelengths) || (Math.Abs(temp - calibrationTemperatureWavelengths) < 20.0f); // "< 20.0f" means less than 20 K (20 C) difference
			nonlinearity = Single.IsNaN(calibrationTemperatureNonlinearity) || (Math.Abs(temp - calibrationTemperatureNonlinearity) < 20.0f);
			darkSpectra = Single.IsNaN(calibrationTemperatureDarkSpectra) || (Math.Abs(temp - calibrationTemperatureDarkSpectra) < 12.0f);
			sensitivity = Single.IsNaN(calibrationTemperatureSensitivity) || (Math.Abs(temp - calibrationTemperatureSensitivity) < 20.0f);
			return wavelengths && nonlinearity && darkSpectra && sensitivity;
		}
		#endregion Device infos

		#region Spectrum preprocessing

		/// <summary>
		/// Specifies which preprocessing operation are executed and to which frequency; enables/disables processing in the device
		/// </summary>
		/// <remarks>Setting this property also affects property PixelCount</remarks>
		public override SpectrometerProcessing ProcessingSteps
		{
			get
			{
				return processingSteps;
			}
			set
			{
				if (value != processingSteps)
				{
					// Only firmware from 1.4.1 takes processing steps; older firmware just stores
					// the value for host-side processing.
					if (versioncode >= (1 << 16) + (4 << 8) + 1)
					{
						// With DoNotProcessInDevice set the device is told to do nothing, and
						// GetSpectrumData applies offset, nonlinearity and dark corrections
						// itself.
						if (doNotProcessInDevice) WriteInteger(CommandCodes.SetProcessingSteps, 0);
						else WriteInteger(CommandCodes.SetProcessingSteps, (int)value);
					}
					processingSteps = value;
				}
				// Recomputed on every assignment, even when the steps did not change, so
				// PixelCount follows the AdjustOffset bit.
				if ((processingSteps & SpectrometerProcessing.AdjustOffset) != 0) pixelCount = numRealPixels;
				else pixelCount = numDataValues;
			}
		}

		private bool doNotProcessInDevice = false;

		/// <summary>
		/// Overrides that the specified preprocessing steps set by property ProcessingSteps are executed in the device; for debugging purpose only
		/// </summary>
		public bool DoNotProcessInDevice
		{
			get
			{
				return doNotProcessInDevice;
			}
			set
			{
				doNotProcessInDevice = value;
				SpectrometerProcessing pr = processingSteps;
				// Clearing the field first makes the setter see a change and resend the steps with
				// the new flag; if the steps are 0 nothing is resent.
				processingSteps = 0;
				ProcessingSteps = pr;
			}
		}
		#endregion Spectrum preprocessing

		#region Sample temperature sensor
		/// <summary>
		/// Returns true if device has a sample temperature sensor
		/// </summary>
		public virtual bool CanReadSampleTemperature
		{
			get
			{
				return model == freshDetectModelID || model == tailorScanModelID;
			}
		}

		/// <summary>
		/// Reads the sample temperature in degree C
		/// </summary>
		public virtual float SampleTemperature
		{
			get
			{
				// Only the two named models carry the sensor; CanReadSampleTemperature checks the
				// same condition.
				if (model != freshDetectModelID && model != tailorScanModelID) throw new NotSupportedException("This device does not have a sample temperature sensor.");
				float temp;
				lock (usb)
				{
					temp = ReadInteger(CommandCodes.GetSampleTemperature);
				}
				// The raw value is in units of 0.02 K; e.g. 14658 gives 293.16 K, which is 20.01
				// degrees Celsius.
				return temp * 0.02f - 273.15f;
			}
		}
		#endregion Sample temperature sensor

		#region Exposure settings
		/// <summary>
		/// Sets the integration time in seconds
		/// </summary>
		/// <remarks>
		/// Does not affect the status of an exposure currently in progress.
		/// The exact value of the exposure time may be constrained to a device-specific resolution. For example, if an exposure
		/// time of 1.0005 ms is set, it may be silently internally rounded to for example 1.001 ms. You may check this by
		/// reading back the exposure time property.
		/// </remarks>
		public override float ExposureTime
		{
			get
			{
				return exposureTime;
			}
			set
			{
				// Both bounds come from the device in Open; the value is written in whole
				// microseconds, so 0.0015 s is sent as 1500.
				if (Status != SpectrometerStatus.Idle) throw new InvalidOperationException("Spectrometer is not idle");
				if (value > maxExposureTime) throw new ArgumentOutOfRangeException("New exposure time is too large");
				if (value < minExposureTime) throw new ArgumentOutOfRangeException("New exposure time is too small");
				exposureTime = value;
				WriteInteger(CommandCodes.SetExposureTime, (int)Math.Round(exposureTime * 1000000f));
				OnExposureTimeChanged();
			}
		}
		private float exposureTime;

		/// <summary>
		/// Sets the averaging
		/// </summary>
		/// <remarks>Does not affect the status of an exposure currently in progress. You may set a value for MaxAveraging()
		/// through the device configuration.</remarks>
		public override int Averaging
		{
			get
			{
				return averaging;
			}
			set
			{
				if (value > maxAveraging) throw new ArgumentOutOfRangeException("Averaging is too large");
				if (value < 1) throw new ArgumentOutOfRangeException("Averaging must be positive");
				averaging = value;
				// With host-side averaging the value is only stored; the thread snapshots it when
				// an exposure starts and repeats exposures until the count is reached.
				if (!oldAveraging) WriteInteger(CommandCodes.SetAveraging, averaging);
				OnAveragingChanged();
			}
		}
		#endregion Exposure settings

		#region Aquisition thread
		/// <summary>
		/// Thread state: threadNumValues is the data count from Open, and the level fields track
		/// the extreme raw values of the current measurement for LoadLevel.
		/// </summary>
		private byte[] threadBuffer;
		private int threadNumValues;
		private float threadMaxLevel;
		private float threadMinLevel;
		private int threadNumExposures;

		protected override void threadStartExposure(bool UseTrigger)
		{
			WriteCommand(CommandCodes.StartExposure);
			// Clears the sum buffer and snapshots averaging and exposure time, so property changes
			// during an acquisition affect only the next one.
			for (int i = 0; i < threadNumValues; i++) threadSpecBuffer[i] = 0;
			threadNumExposures = 0;
			threadAveraging = averaging;
			threadExposureTime = exposureTime;
			threadMaxLevel = 0;
			threadMinLevel = float.MaxValue;
		}

		protected override void threadCancelExposure()
		{
			WriteCommand(CommandCodes.CancelExposure);
		}

		protected int maxCcdValue;
		private int[] portState;

		protected override SpectrometerStatus threadReadStatusAndData(out bool NewSpectrumAvailable, out bool CanSleep)
		{
			NewSpectrumAvailable = false;
			CanSleep = false;
			int statusInt = ReadInteger(CommandCodes.GetStatus);
			// A status of 0 while threadExposureTime is non-zero is handled as SpectrumComplete.
			if ((statusInt == 0) && (threadExposureTime != 0)) statusInt = 3;
			switch (statusInt)
			{
				case 0: //Idle
					// An idle device while the driver still shows an active state means the
					// exposure ended without producing data.
					if (Status > 0) throw new InvalidOperationException("The exposure was interrupted.");
					CanSleep = true;
					return SpectrometerStatus.Idle;
				case 1: //ExposureInProgress
					return SpectrometerStatus.TakingSpectrum;
				case 2: //Processing
					return SpectrometerStatus.TakingSpectrum;
				case 3: //SpectrumComplete
					if (versioncode >= MinFirmwareOnBoardProcessing)
					{
						// Header layout of the on-board block: offset 0 exposure time in
						// microseconds, 4 averaging, 12 load level, 16 temperature, 20 pixel count
						// (16-bit), 23 pixel format, 24 applied processing steps, 28 saturation
						// value, 32 pixel values of 4 bytes each.
						byte[] data = ReadData(CommandCodes.GetSpectrumData, 0);

						int i = 32;
						int npix = BitConverter.ToInt16(data, 20);
						float[] spec = new float[npix];
						switch (data[23])
						{
							case 0:		// 4-byte float
								for (int px = 0; px < npix; px++)
								{
									spec[px] = BitConverter.ToSingle(data, i);
									i += 4;
								}
								break;
							case 2:		// 4-byte integer
								for (int px = 0; px < npix; px++)
								{
									spec[px] = BitConverter.ToInt32(data, i);
									i += 4;
								}
								break;
							default:
								throw new InvalidOperationException("Pixel format " + data[23] + " not supported.");
						}

						SpectrumData sd = new SpectrumData();
						sd.Spectrum = spec;
						sd.ExposureTime = BitConverter.ToInt32(data, 0) * 0.000001f;
						sd.Averaging = BitConverter.ToInt32(data, 4);
						// The time stamp is estimated as the start of the measurement: now minus
						// exposure time times averaging, e.g. 0.1 s with averaging 5 gives 0.5 s
						// earlier.
						sd.TimeStamp = DateTime.Now.Subtract(TimeSpan.FromSeconds(sd.ExposureTime * sd.Averaging));
						sd.LoadLevel = BitConverter.ToSingle(data, 12);
						sd.Temperature = BitConverter.ToSingle(data, 16);
						sd.AppliedProcessingSteps = (SpectrometerProcessing)BitConverter.ToInt32(data, 24);
						sd.SaturationValue = BitConverter.ToSingle(data, 28);
						lock (spectraQueue)
						{
							spectraQueue.Enqueue(sd);
						}
						NewSpectrumAvailable = true;
						CanSleep = true;
						return SpectrometerStatus.Idle;
					}
					else
					{
						if (oldAveraging)
						{
							byte[] data = ReadData(CommandCodes.Get16BitSpectrum, 0);
							// Pixel 0 is skipped and later copied from pixel 1; each 16-bit value
							// is assembled little-endian and added to the running sum across
							// exposures.
							for (int i = 1; i < threadNumValues; i++)
							{
								int val = data[i * 2] + 256 * data[i * 2 + 1];
								threadSpecBuffer[i] += val;
								if (val > threadMaxLevel) threadMaxLevel = val;
								if (val < threadMinLevel) threadMinLevel = val;
							}
							threadSpecBuffer[0] = threadSpecBuffer[1];
							threadNumExposures++;
							if (threadNumExposures >= threadAveraging)
							{
								SpectrumData sd = new SpectrumData();
								// The spectrum is cloned because threadSpecBuffer is reused; it
								// holds the sum of all exposures, with the count stored in
								// Averaging.
								sd.Spectrum = (float[])threadSpecBuffer.Clone();
								sd.ExposureTime = threadExposureTime;
								sd.Averaging = threadAveraging;
								sd.SaturationValue = maxCcdValue;
								// Load level relates the signal span to the headroom above the
								// lowest value; e.g. max 40000, min 1000, maxCcdValue 65535 gives
								// 39000/64535, about 0.60.
								sd.LoadLevel = (threadMaxLevel - threadMinLevel) / (maxCcdValue - threadMinLevel);
								if (canReadTemperature) sd.Temperature = Temperature;
								sd.TimeStamp = DateTime.Now.Subtract(TimeSpan.FromSeconds(sd.ExposureTime * sd.Averaging));
								lock (spectraQueue)
								{
									spectraQueue.Enqueue(sd);
								}
								NewSpectrumAvailable = true;
								CanSleep = true;
								return SpectrometerStatus.Idle;
							}
							else
							{
								// Too few exposures so far: the next one starts right away and the
								// status stays TakingSpectrum.
								WriteCommand(CommandCodes.StartExposure);
								return SpectrometerStatus.TakingSpectrum;
							}
						}
						else
						{
							// Device-side averaging returns 16-bit values for a single exposure
							// and 32-bit sums otherwise.
							byte[] data = ReadData(threadAveraging == 1 ? CommandCodes.Get16BitSpectrum : CommandCodes.Get32BitSpectrum, 0);
							if (threadAveraging == 1)
							{
								for (int i = 0; i < threadNumValues; i++)
								{
									int val = data[i * 2] + 256 * data[i * 2 + 1];
									threadSpecBuffer[i] = val;
									if (val > threadMaxLevel) threadMaxLevel = val;
									if (val < threadMinLevel) threadMinLevel = val;
								}
							}
							else
							{
								for (int i = 0; i < threadNumValues; i++)
								{
									int val = data[i * 4] + 256 * data[i * 4 + 1] + 65536 * data[i * 4 + 2] + 16777216 * data[i * 4 + 3];
									threadSpecBuffer[i] = val;
									if (val > threadMaxLevel) threadMaxLevel = val;
									if (val < threadMinLevel) threadMinLevel = val;
								}
								// The 32-bit values are sums over all exposures, so the levels are
								// divided to per-exposure values; e.g. averaging 4 and a maximum
								// sum of 160000 gives 40000.
								threadMaxLevel /= threadAveraging;
								threadMinLevel /= threadAveraging;
							}
							SpectrumData sd = new SpectrumData();
							sd.Spectrum = (float[])threadSpecBuffer.Clone();
							sd.ExposureTime = threadExposureTime;
							sd.Averaging = threadAveraging;
							sd.SaturationValue = maxCcdValue;
							sd.LoadLevel = (threadMaxLevel - threadMinLevel) / (maxCcdValue - threadMinLevel);
							if (canReadTemperature) sd.Temperature = Temperature;
							sd.TimeStamp = DateTime.Now.Subtract(TimeSpan.FromSeconds(sd.ExposureTime * sd.Averaging));
							lock (spectraQueue)
							{
								spectraQueue.Enqueue(sd);
							}
							NewSpectrumAvailable = true;
							CanSleep = true;
							return SpectrometerStatus.Idle;
						}
					}
				default:
					throw new Exception("Device status " + statusInt.ToString() + " unknown");
			}
		}
		#endregion Aquisition thread

		#region Read out spectrum

		public override SpectrumData GetSpectrumData()
		{
			if (versioncode >= MinFirmwareOnBoardProcessing)
			{
				// The stored thread exception is rethrown so errors from the acquisition thread
				// reach the caller.
				if (Status == SpectrometerStatus.Error) throw exposureThreadException;
				SpectrumData spec;
				lock (spectraQueue)
				{
					if (spectraQueue.Count < 1) throw new InvalidOperationException("No data to read.");
					spec = spectraQueue.Dequeue();
				}
				if ((spec == null) || (spec.Spectrum == null)) throw new InvalidOperationException("No data to read.");
				if (doNotProcessInDevice)
				{
					DoAdjustOffset(spec);
					DoCorrectNonlinearity(spec);
					DoCorrectDark(spec);
				}
				DoRemoveTemporaryBadPixels(spec);
				DoIntensityCalculation(spec);
				this.loadLevel = spec.LoadLevel;
				this.timeStamp = spec.TimeStamp;
				return spec;
			}
			else return base.GetSpectrumData();
		}
		#endregion

		#region Calibration memory
		/// <summary>
		/// Reloads calibration data from the device
		/// </summary>
		public override void LoadUserCalibration()
		{
			LoadCalibration(true, true, true, true, true, CalibrUserStartPage);
		}

		public override void RestoreFactoryCalibration(bool restoreWavelengths, bool restoreNonlinearity, bool restoreDarkSpectra, bool restoreSpectralSensitivity)
		{
			if (!canRestoreFactoryCalibration) throw new InvalidOperationException("No factory calibration available.");
			LoadCalibration(restoreWavelengths, restoreNonlinearity, restoreDarkSpectra, restoreSpectralSensitivity, false, CalibrFactoryStartPage);
			// calibrationLoadError is expected to be empty after a successful load; anything else
			// is reported as a failed restore.
			if (calibrationLoadError != "") throw new InvalidOperationException("Cannot restore factory calibration.");
		}

		private void LoadCalibration(bool wavelengths, bool nonlinearity, bool dark, bool sensitivity, bool userdata, int StartPage)
		{
			if (Status != SpectrometerStatus.Idle) throw new InvalidOperationException("Spectrometer is not idle");
			byte[] data = null;
			try
			{
				// A read error leaves data null and a failed checksum also yields null; both are
				// handed to DeserializeCalibrationData.
				data = ReadCalibrPages(StartPage);
			}
			catch
			{
			}
			DeserializeCalibrationData(data, wavelengths, nonlinearity, dark, sensitivity, userdata);
		}

		private byte[] ReadCalibrPages(int StartPage)
		{
			// Starting at CalibrPageSizeMinusOne forces a page read on the first byte. Each page
			// carries 4095 payload bytes plus a checksum; the first page begins with a 4-byte
			// length. Example: 5000 bytes take bytes 4 to 4094 of the first page (4091) and 909
			// bytes of the second.
			int bytecount = CalibrPageSizeMinusOne;
			byte[] data = null;
			int pagecount = 0;
			int len = 1;
			byte[] pagedata = null;
			for (int i = 0; i < len; i++)
			{
				if (bytecount == CalibrPageSizeMinusOne)
				{
					pagedata = ReadData(CommandCodes.GetCalibrationData, StartPage + pagecount);
					uint checkb1 = pagedata[CalibrPageSizeMinusOne];
					uint checkb2 = 1;
					for (int j = 0; j < CalibrPageSizeMinusOne; j++)
					{
						checkb2 += pagedata[j];
					}
					// The last byte of each page must equal 1 plus the sum of the other 4095
					// bytes, modulo 256; one bad page makes the whole read return null.
					if (checkb2 % 256 != checkb1) return null;
					if (pagecount == 0)
					{
						// The total length from the first page replaces the loop bound, so the
						// loop continues until that many bytes are copied.
						len = BitConverter.ToInt32(pagedata, 0);
						data = new byte[len];
						bytecount = 4;
					}
					else
					{
						bytecount = 0;
					}
					pagecount++;
				}
				data[i] = pagedata[bytecount];
				bytecount++;
			}
			return data;
		}

		/// <summary>
		/// Save calibration to the firmware
		/// </summary>
		public override void SaveUserCalibration()
		{
			SaveCalibration(CalibrUserStartPage);
		}

		/// <summary>
		/// Save factory calibration to the firmware
		/// </summary>
		public void SaveFactoryCalibration()
		{
			SaveCalibration(CalibrFactoryStartPage);
			// Saving factory data makes a later RestoreFactoryCalibration possible without
			// reopening the device.
			canRestoreFactoryCalibration = true;
		}

		protected virtual void SaveCalibration(int StartPage)
		{
			if (Status != SpectrometerStatus.Idle) throw new InvalidOperationException("Spectrometer is not idle");
			byte[] data = SerializeCalibrationData(517);
			WriteCalibrPages(data, StartPage);
		}

		private const int CalibrPageSize = 4096;
		/// <summary>
		/// The last byte of every page holds the checksum, so this is the payload limit per page.
		/// </summary>
		private int CalibrPageSizeMinusOne = CalibrPageSize - 1;
		private const int CalibrMaxPages = 63;
		private const int CalibrFactoryStartPage = 0;
		private const int CalibrUserStartPage = 64;
		private const int frameSize = 64;

		protected void WriteCalibrPages(byte[] bytedata, int StartPage)
		{
			// 63 pages from the factory start page 0 end below the user start page 64. The limit
			// is 63*4095 = 257985 bytes, less the 4-byte length on the first page.
			if (bytedata.Length + 4 > CalibrMaxPages * CalibrPageSizeMinusOne) throw new DeviceMemoryFullException("Calibration data is too large for device memory.");
			byte[] pagedata = new byte[CalibrPageSize];
			int pagecount = 0;
			// The length goes into the first four bytes of the first page, so the payload starts
			// at offset 4, mirroring ReadCalibrPages.
			byte[] x = BitConverter.GetBytes(bytedata.Length);
			Buffer.BlockCopy(x, 0, pagedata, 0, 4);
			int bytecount = 4;
			for (int i = 0; i < bytedata.Length; i++)
			{
				pagedata[bytecount] = bytedata[i];
				bytecount++;
				if (bytecount == CalibrPageSizeMinusOne)
				{
					WriteCalibrPage(pagecount + StartPage, pagedata);
					pagecount++;
					// Once 63 pages are written, any remaining byte means the data would reach the
					// user area starting at page 64.
					if (pagecount >= CalibrMaxPages && i < bytedata.Length - 1) throw new DeviceMemoryFullException("Device memory full.");
					bytecount = 0;
				}
			}
			if (bytecount > 0)
			{
				// The last, partly filled page is zero-padded up to the checksum byte; pagedata is
				// reused, so stale bytes from the previous page are overwritten here.
				for (; bytecount < CalibrPageSizeMinusOne; bytecount++)
				{
					pagedata[bytecount] = 0;
				}
				WriteCalibrPage(pagecount + StartPage, pagedata);
			}
		}

		private void WriteCalibrPage(int page, byte[] data)
		{
			// The checksum starts at 1 and keeps only the low byte of the sum, matching the check
			// in ReadCalibrPages.
			uint checkb = 1;
			for (int i = 0; i < CalibrPageSizeMinusOne; i++)
			{
				checkb += data[i];
			}
			data[CalibrPageSizeMinusOne] = (byte)checkb;
			WriteData(CommandCodes.SetCalibrationData, page, data);
		}
		#endregion Calibration memory

		#region Device settings
		/// <summary>
		/// Reads the device settings. These must be interpreted by the calling software.
		/// </summary>
		/// <param name="Passcode">Must be 0x67cf</param>
		public int[] ReadSettings(int Passcode)
		{
			byte[] data = ReadData(CommandCodes.GetDeviceSettings, Passcode);
			// The first four bytes of the returned data are skipped; each following four bytes is
			// one setting, so n bytes give n/4 - 1 values.
			int[] ints = new int[data.Length / 4 - 1];
			for (int i = 0; i < ints.Length; i++)
			{
				ints[i] = BitConverter.ToInt32(data, i * 4 + 4);
			}
			return ints;
		}

		/// <summary>
		/// Writes the device settings. Changes are saved into non-volatile memory on the device.
		/// Took effect with the next > Reset() command or DeviceReset()
		/// </summary>
		/// <param name="Passcode">Must be 0x67cf</param>
		/// <param name="Settings">The settings. These must be created by the calling software.</param>
		public void WriteSettings(int Passcode, int[] Settings)
		{
			// The first four bytes stay zero so the layout mirrors ReadSettings, which skips them.
			byte[] data = new byte[Settings.Length * 4 + 4];
			for (int i = 0; i < Settings.Length; i++)
			{
				byte[] bytes = BitConverter.GetBytes(Settings[i]);
				data[i * 4 + 4] = bytes[0];
				data[i * 4 + 5] = bytes[1];
				data[i * 4 + 6] = bytes[2];
				data[i * 4 + 7] = bytes[3];
			}
			WriteData(CommandCodes.SetDeviceSettings, Passcode, data);
		}
		#endregion Device settings

		#region I/O ports
		private void InitializePort()
		{
			try
			{
				// Pin settings are packed four bits per pin with pin 0 in the lowest nibble; e.g.
				// 0x0F0 for three pins gives 0, 15, 0. A device that rejects these queries is
				// treated as having no pins.
				numIOPins = ReadInteger(CommandCodes.GetNumPorts);
				portState = new int[numIOPins];
				int p = ReadInteger(CommandCodes.GetPortConfig);
				for (int i = 0; i < numIOPins; i++)
				{
					portState[i] = p & 0x0F;
					p = p >> 4;
				}
			}
			catch
			{
				numIOPins = 0;
			}
		}

		/// <summary>
		/// Sets the configuration of an I/O pin to either OutputConstantHigh or OutputConstantLow
		/// </summary>
		public override bool SetIOPinConfiguration(int pin, SpectrometerIOConfiguration config)
		{
			if ((pin < 0) || (pin > numIOPins - 1)) throw new ArgumentOutOfRangeException("Port number out of range.");
			switch (config)
			{
				case SpectrometerIOConfiguration.OutputConstantHigh:
					// Only the cached state is changed here; all nibbles are repacked below and
					// the whole configuration is written at once.
					portState[pin] = 0x0F;
					break;
				case SpectrometerIOConfiguration.OutputConstantLow:
					portState[pin] = 0;
					break;
				default:
					// Other configurations are not supported and return false without writing
					// anything.
					return false;
			}
			int p = 0;
			for (int i = 0; i < numIOPins; i++)
			{
				p += portState[i] << (i * 4);
			}
			WriteInteger(CommandCodes.SetPortConfig, p);
			return true;
		}

		/// <summary>
		/// Gets the configuration 
		/// </summary>
		public override SpectrometerIOConfiguration GetIOPinConfiguration(int pin)
		{
			if ((pin < 0) || (pin > numIOPins - 1)) throw new ArgumentOutOfRangeException("Pin number out of range.");
			if (portState[pin] > 0) return SpectrometerIOConfiguration.OutputConstantHigh;
			return SpectrometerIOConfiguration.OutputConstantLow;
		}

		/// <summary>
		/// Sets or reads the logic high/low states of the I/O pins. Bit 0 corresponds to pin 0.
		/// </summary>
		public override int IOPins
		{
			get
			{
				// Built from the cached configuration, not read from the device: bit i is set when
				// pin i is configured high.
				int p = 0;
				for (int i = 0; i < numIOPins; i++)
				{
					if (portState[i] > 0) p += (1 << i);
				}
				return p;
			}
		}
		#endregion I/O ports

		#region Triggering
		private SpectrometerTriggerOptions triggerOption;

		public override SpectrometerTriggerOptions TriggerOption
		{
			get
			{
				return triggerOption;
			}
			set
			{
				// Triggering cannot be configured on this driver, so the getter always returns the
				// field's default value.
				throw new NotSupportedException();
			}
		}
		#endregion Triggering
		#region USB communication

		#region Commands, Arguments and Sensortypes defines
		/// <summary>
		/// Paired commands use adjacent codes, the set on the even code and the get on the odd one
		/// above it, e.g. SetExposureTime 0x12 and GetExposureTime 0x13; the code is sent as one
		/// byte at offset 3 of the frame.
		/// </summary>
		private enum CommandCodes
		{
			GetModelID = 0x01,
			GetSerialNo = 0x03,
			GetDeviceAddress = 0x05,
			GetManufacturer = 0x07,
			GetModelName = 0x09,
			Reset = 0x10,
			SetExposureTime = 0x12,
			GetExposureTime = 0x13,
			StartExposure = 0x14,
			CancelExposure = 0x16,
			GetStatus = 0x19,
			Get16BitSpectrum = 0x1B,
			Get32BitSpectrum = 0x1D,
			GetSpectrumData = 0x1F,
			GetMinExposureTime = 0x21,
			GetMaxExposureTime = 0x23,
			GetDataCount = 0x25,
			GetMaxDataValue = 0x27,
			Bye = 0x30,
			GetTemperature = 0x33,
			SetAveraging = 0x34,
			GetAveraging = 0x35,
			GetMaxAveraging = 0x37,
			GetRawData = 0x3B,
			SetPortConfig = 0x40,
			GetPortConfig = 0x41,
			ReadPort = 0x43,
			SetTriggerConfig = 0x44,
			GetTriggerConfig = 0x45,
			SetTriggerEnabled = 0x46,
			GetTriggerEnabled = 0x47,
			GetNumPorts = 0x49,
			SetProcessingSteps = 0x4A,
			GetProcessingSteps = 0x4B,
			GetHardwareVersion = 0x51,
			GetSoftwareVersion = 0x53,
			GetPixelCount = 0x55,
			GetFirstPixel = 0x57,
			GetFirstDarkPixel = 0x59,
			GetNumDarkPixels = 0x5B,
			GetMirrorSpectrum = 0x5D,
			GetSensorType = 0x5F,
			SetDeviceSettings = 0x70,
			GetDeviceSettings = 0x71,
			GetNumDeviceSettings = 0x73,
			SetCalibrationData = 0x80,
			GetCalibrationData = 0x81,
			GetCalibrationDataNumPages = 0x83,
			GetCalibrationDataPageSize = 0x85,
			GetSampleTemperature = 0x90,
			SetLed = 0xF0,
			StartFirmwareUpdate = 0xF2,
			SystemReset = 0xF4,
			EraseDrive = 0xF6,
			SetDebugValue = 0xF8,
			GetDebugValue = 0xF9,
		}
		#endregion USB communication

		private byte[] readDataBuffer = new byte[0];

		private void WriteCommand(CommandCodes Command)
		{
			if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
			lock (usb)
			{
				// Request frame: byte 3 holds the command, all other bytes zero. The reply must be
				// a single frame (byte 1 is 0) with byte 4 zero as acknowledgement.
				byte[] buffer = new byte[frameSize];
				buffer[3] = (byte)Command;
				usb.Write(buffer);
				ReceiveFrame(Command, buffer);
				if (buffer[1] != 0) throw new DeviceCommunicationException("Unexpected FrameCount in device response");
				if (buffer[4] != 0) throw new DeviceCommunicationException("Unexpected data in device response");
			}
		}

		private void WriteInteger(CommandCodes Command, int Parameter)
		{
			if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
			lock (usb)
			{
				byte[] buffer = new byte[frameSize];
				buffer[3] = (byte)Command;
				// The parameter is placed little-endian in bytes 4 to 7 of the frame.
				byte[] s = BitConverter.GetBytes(Parameter);
				buffer[4] = s[0];
				buffer[5] = s[1];
				buffer[6] = s[2];
				buffer[7] = s[3];
				usb.Write(buffer);
				ReceiveFrame(Command, buffer);
				if (buffer[1] != 0) throw new DeviceCommunicationException("Unexpected FrameCount in device response");
				if (buffer[4] != 0) throw new DeviceCommunicationException("Unexpected data in device response");
			}
		}

		private int ReadInteger(CommandCodes Command)
		{
			if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
			int result;
			lock (usb)
			{
				byte[] buffer = new byte[frameSize];
				buffer[3] = (byte)Command;
				usb.Write(buffer);
				ReceiveFrame(Command, buffer);
				if (buffer[1] != 0) throw new DeviceCommunicationException("Unexpected FrameCount in device response");
				// The result is the little-endian 32-bit value in bytes 4 to 7 of the reply.
				result = BitConverter.ToInt32(buffer, 4);
			}
			return result;
		}

		private string ReadString(CommandCodes Command)
		{
			if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
			string result;
			lock (usb)
			{
				byte[] buffer = new byte[frameSize];
				buffer[3] = (byte)Command;
				usb.Write(buffer);
				ReceiveFrame(Command, buffer);
				if (buffer[1] != 0) throw new DeviceCommunicationException("Unexpected FrameCount in device response");
				// The string runs from byte 4 up to the first zero byte at or after that position.
				int endOfString = Array.IndexOf<byte>(buffer, 0, 4);
				result = Encoding.ASCII.GetString(buffer, 4, endOfString - 4);
			}
			return result;
		}

		private void WriteData(CommandCodes Command, int Parameter, byte[] Data)
		{
			if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
			if (Data.Length > CalibrPageSize) throw new ArgumentOutOfRangeException("Too much data to send.");
			lock (usb)
			{
				byte[] buffer = new byte[frameSize];
				// Byte 1 of each frame counts the frames still to follow, down to 0 on the last.
				// The first frame carries the 4-byte parameter and 56 data bytes, each later one
				// 60 data bytes; a 4096-byte page needs (4099 / 60) + 1 = 69 frames.
				int frameCount = (Data.Length + 4 - 1) / 60 + 1;
				buffer[3] = (byte)Command;
				byte[] s = BitConverter.GetBytes(Parameter);
				buffer[4] = s[0];
				buffer[5] = s[1];
				buffer[6] = s[2];
				buffer[7] = s[3];
				Array.Copy(Data, 0, buffer, 8, 56);
				buffer[1] = (byte)(frameCount - 1);
				usb.Write(buffer);
				for (int i = 1; i < frameCount; i++)
				{
					for (int j = 0; j < 60; j++)
					{
						// Frame i carries data starting at index i*60 - 4, so frame 1 continues at
						// byte 56 where the first frame stopped; bytes past the end are sent as
						// zeros.
						if ((i * 60 + j - 4) < Data.Length) buffer[j + 4] = Data[i * 60 + j - 4];
						else buffer[j + 4] = 0;
					}
					buffer[1] = (byte)(frameCount - i - 1);
					usb.Write(buffer);
				}
				// The device answers only once, after the last frame, with a single
				// acknowledgement frame.
				ReceiveFrame(Command, buffer);
				if (buffer[1] != 0) throw new DeviceCommunicationException("Unexpected FrameCount in device response");
				if (buffer[4] != 0) throw new DeviceCommunicationException("Unexpected data in device response");
			}
		}

		private byte[] ReadData(CommandCodes Command, int Parameter)
		{
			if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
			byte[] result;
			lock (usb)
			{
				byte[] buffer = new byte[frameSize];
				buffer[3] = (byte)Command;
				byte[] s = BitConverter.GetBytes(Parameter);
				buffer[4] = s[0];
				buffer[5] = s[1];
				buffer[6] = s[2];
				buffer[7] = s[3];
				usb.Write(buffer);
				ReceiveFrame(Command, buffer);
				// Byte 1 of the first reply frame tells how many more frames follow; the result
				// holds 60 payload bytes per frame, taken from offset 4 of each.
				int frameCount = buffer[1] + 1;
				byte[] data = new byte[frameCount * 60];
				Array.Copy(buffer, 4, data, 0, 60);
				// All remaining frames, if any, are read in one call into a buffer that is reused
				// while its size stays the same. The usb lock keeps that buffer to one caller at a time.
				int n = (frameCount - 1) * frameSize;
				if (readDataBuffer.Length != n) readDataBuffer = new byte[n];
				if (n > 0) ReceiveFrame(Command, readDataBuffer);
				for (int i = 1; i < frameCount; i++)
				{
					int k = (i - 1) * frameSize;
					// Each following frame must count down by one, ending at 0, or the transfer is
					// treated as out of step.
					if (readDataBuffer[k + 1] != (frameCount - i - 1)) throw new DeviceCommunicationException("Unexpected FrameCount in frame " + (i + 1));
					Array.Copy(readDataBuffer, k + 4, data, i * 60, 60);
				}
				result = data;
			}
			return result;
		}

		private void ReceiveFrame(CommandCodes Command, byte[] inoutbuffer)
		{
			usb.Read(inoutbuffer);
			// The reply must echo the command at byte 3; frame type 0x02 marks an error whose code
			// at byte 4 is mapped to an exception, and any type other than 0x01 is rejected.
			if ((inoutbuffer[3] != (byte)Command)) throw new DeviceCommunicationException("Command code in device response is wrong");
			if (inoutbuffer[0] == 0x02)
			{
				string ms = " (command code: 0x" + ((byte)Command).ToString("X2") + ")";
				switch (inoutbuffer[4])
				{
					case 0x01:
						throw new InvalidOperationException("Unknown command code" + ms);
					case 0x02:
						throw new ArgumentOutOfRangeException("Invalid parameter" + ms);
					case 0x03:
						throw new InvalidOperationException("Invalid operation" + ms);
					case 0x04:
						throw new InvalidOperationException("Function not supported" + ms);
					case 0x05:
						throw new InvalidOperationException("Code invalid" + ms);
					case 0x06:
						throw new DeviceCommunicationException("Communication error" + ms);
					default:
						throw new InvalidOperationException("Unknown error code " + inoutbuffer[4] + " from device" + ms);
				}
			}
			if ((inoutbuffer[0] != 0x01)) throw new DeviceCommunicationException("Invalid FrameType in device response");
		}
		#endregion Usb

	}
}
