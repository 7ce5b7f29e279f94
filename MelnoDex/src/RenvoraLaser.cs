using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelnoDex
{
	/// <summary>
	/// This class is part of a library that provides the basic communication and control of RENVORA devices.
	/// </summary>
	/// <remarks>
	/// <p>The MelnoDex is designed to simplify the usage of RENVORA lasers and laser systems under
	/// the Windows operating system. It is supplied as .NET assembly. It can be referenced from
	/// any assembly written for Microsoft .NET.</p>
	/// <p>To address a device, first create an instance of this class for a specific device.
	/// Open the connection to the device using the Open method (check the device's type using
	/// the IsOpen property). To close the connection, use the Close method. You will need to
	/// re-open the device after any power cycle or unplugging / plugging. The device status can
	/// be verified by using the different propertys containing the values of the active
	/// parameters.</p>
	/// <p>Control of the device is using the different methods and properties for the device.
	/// If needed, check if a specific function is supported with the available methods and propertys.
	/// If connected to a multiline device, use a seperate instance for every of the device.</p>
	/// </remarks>
	/// <seealso cref="RenvoraDeviceFinder"/>
	public class RenvoraLaser : AdjustableLightSource, ITemperatureControlled
	{
		/// <summary>
		/// The device ID packs the USB vendor ID in the high 16 bits and the product ID in the low
		/// 16 bits, the same form FtdiInterface reports in its ID field.
		/// </summary>
		private static int[] vendorProductIDs = new int[] { 0x4036014, 0x4036001 };
		private static string[] descriptions = new string[] { "NovaPro", "MiniLas", "NANO 250", "NANO 100", "LightBox", "Lambda Beam", "Lambda Mini" };

		#region Static functions

		/// <summary>
		/// Returns all RENVORA lasers and Laser Systems connected to the computer
		/// without opening the connection
		/// </summary>
		/// <returns>An array of RenvoraLaser objects, one per device found</returns>
		/// <remarks>
		/// This function returns an RenvoraLaser object for every RENVORA laser and Laser System connected
		/// to the computer. Use the Open method of an object to access the particular device.
		/// </remarks>
		public static RenvoraLaser[] SearchDevices()
		{
			FtdiInterface.FT_DEVICE_LIST_INFO_NODE[] devices = FtdiInterface.GetDevices();

			List<RenvoraLaser> renvora_lasers = new List<RenvoraLaser>();
			for (int i = 0; i < devices.Length; i++)
			{
				foreach (Int32 id in vendorProductIDs)
				{
					if (devices[i].ID == id)
					{
						foreach (string desc in descriptions)
						{
							// Descriptions are matched as ordinal prefixes, so a description like
							// "NANO 250 xyz" still counts as a "NANO 250" device.
							if (devices[i].Description.StartsWith(desc, StringComparison.Ordinal))
							{
								RenvoraLaser laser = new RenvoraLaser(devices[i].SerialNumber, devices[i].Description);
								renvora_lasers.Add(laser);
								// The break stops after the first matching prefix, so one device
								// node never produces two RenvoraLaser objects.
								break;
							}
						}
					}
				}
			}
			return renvora_lasers.ToArray();
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor using the FTDI serial number to specify the port
		/// </summary>
		/// <param name="ftdiSerialNo">The FTDI serial number of the device)</param>
		/// <param name="modelName">The model name of the device</param>
		/// <remarks>
		/// Please use the SearchDevices() method for getting a list of the connected
		/// devices. The list will provide the suitable FTDI serial number for this
		/// constructor.
		/// </remarks>
		public RenvoraLaser(string ftdiSerialNo, string modelName)
		{
			port = new FtdiInterface(ftdiSerialNo);
			this.ftdiSerialNo = ftdiSerialNo;
			if (ftdiSerialNo.Length > 2)
			{
				// The first two characters of the FTDI serial are dropped and leading zeros
				// trimmed, so "AB000123" gives "123". Serials of two characters or fewer leave
				// serialNo unset until Open reads "DS".
				serialNo = ftdiSerialNo.Substring(2).TrimStart(new char[] { '0' });
			}
			this.modelName = modelName;
			outputPowerUnit = LightIntensityUnits.Milliwatt;
		}
		#endregion

		#region Properties/deviceprotocol version 1.11
		/// <summary>
		/// Gets the FTDI serial number of the device.
		/// </summary>
		/// <value>The FTDI serial number</value>
		public string FtdiSerialNo { get { return ftdiSerialNo; } }

		public override bool IsSameDeviceAs(Device OtherDevice)
		{
			// A null argument raises NullReferenceException rather than returning false.
			if (OtherDevice == null) { throw new NullReferenceException(); }

			// The RENVORA laser driver class is also used for many other RENVORA devices which are not lasers. So we
			// also have to check the device type.
			if (!(OtherDevice is RenvoraLaser)) { return false; }

			// Identity is the FTDI serial number only, so two objects for the same USB device
			// compare equal whether or not they are open.
			return (OtherDevice as RenvoraLaser).FtdiSerialNo == FtdiSerialNo;
		}
		#endregion

		#region Methods/deviceprotocol version 1.11

		/// <summary>
		/// Opens the connection to the Device.
		/// </summary>
		public override void Open()
		{
			// Open first closes any existing connection, which makes a repeated Open a reconnect
			// rather than a second handle on the same port.
			Close();

			(port as FtdiInterface).BaudRate = 57600;
			port.Open();
			try
			{
				// The "?" and "SYNCHRONIZE" exchanges have their replies read without checks. They
				// clear whatever the device had pending so that the first checked reply lines up
				// with its command.
				port.WriteLine("?");
				port.ReadLine();
				port.WriteLine("SYNCHRONIZE");
				port.ReadLine();
				// The wavelength is a placeholder until ReadDeviceProperties reads "DW".
				wavelength = 500;

				// isOpen must be true before WriteString/ReadString, because both throw when the
				// connection is marked closed.
				isOpen = true;
				try
				{
					WriteString("INIT", "");
				}
				catch (InvalidOperationException)
				{
					// For devices before firmware version 2.05 the INIT command was READONLY and so raised the InvalidOperationException. We ignore (=support) this
				}
				catch (DeviceCommunicationException) { throw new DeviceNotFoundException("Device does not respond."); }

				// Older and newer manufacturer strings are normalised, so callers see one fixed
				// spelling per name regardless of what the firmware reports.
				manufacturer = ReadString("DM");
				if (manufacturer.ToUpper() == "RENVORA LASERSYSTEME" || manufacturer.ToUpper() == "RENVORA LASERSYSTEMS") { manufacturer = "RENVORA Lasersystems"; } // RENVORA changed the name of the company, so we need to check this
				if (manufacturer.ToUpper() == "RENVORA PHOTONICS") { manufacturer = "RENVORA Photonics"; } // RENVORA changed the name of the company, so we need to check this
				serialNo = ReadString("DS");
				modelName = ReadString("DT");

				// Any failure from here on, including a firmware that is too old, falls into the
				// catch below. That closes the port and rethrows, so a failed Open never leaves
				// the object marked open. Close does nothing before isOpen is set, so a failed
				// first exchange closes the port itself.
				ReadDeviceProperties();
			}
			catch { if (!isOpen) { port.Close(); } Close(); throw; }
		}
		#endregion

		#region Functions for derived classes

		protected void ReadDeviceProperties()
		{
			wavelength = ReadFloat("DW");
            modelID = ReadString("DI");
			if (modelID == "ID0107")  // Lambda LED
			{
				// Model ID0107 reports a wavelength above 100 for an LED. A smaller value marks an
				// incandescent lamp. In both cases power is in arbitrary units.
				if (wavelength > 100f) 
				{ 
					type = LightSourceType.LED;
				}
				else { type = LightSourceType.IncandescentLamp; }
				outputPowerUnit = LightIntensityUnits.Arbitrary;
			}

			// SoftwareVersion is parsed as an invariant float, so "1.11" compares as 1.11 against
			// MinFirmwareVersionRequired. A non-numeric version string throws FormatException.
			if (float.Parse(SoftwareVersion, NumberFormatInfo.InvariantInfo) < MinFirmwareVersionRequired)
			{ throw new InvalidFirmwareException("The firmware version " + SoftwareVersion + " is too old for this driver. Please update your device. You can download the latest firmware version from our website."); }

			enabled = (ReadInt("O") == 1);
			outputPower = ReadFloat("P");
			maxOutputPower = ReadFloat("LP");
			string features = ReadString("DF");

			// get temperature control data / if not supported default temperatures are set.	
			defaultTemperature = ReadFloat("TD");
			// Firmware without temperature limits answers LTN/LTP with an error reply. The range
			// then collapses to the default temperature, and the check below disables target
			// setting.
			try
			{
				minTemperature = ReadFloat("LTN");
				maxTemperature = ReadFloat("LTP");
			}
			catch (InvalidOperationException)
			{
				minTemperature = defaultTemperature;
				maxTemperature = defaultTemperature;
			}
			// Target temperature is settable only if the feature string has 'T' and the range is
			// non-empty.
			canSetTargetTemperature = ((features.IndexOf('T') >= 0) && (maxTemperature > minTemperature));
			if (canSetTargetTemperature)
			{
				// The device stores the target as an offset from the default temperature, e.g.
				// TO=-2.5 with default 40 gives 37.5. The setter subtracts the same default.
				targetTemperature = ReadFloat("TO") + defaultTemperature;
			}

			// Every mode is cleared first so a re-read never keeps modes from an earlier device or
			// state. Internal constant mode is always available.
			foreach (ModulationModes mode in Enum.GetValues(typeof(ModulationModes)))
			{
				modulationModeAvailable[(int)mode] = false;
			}
			modulationModeAvailable[(int)ModulationModes.InternalConstant] = true;
			// Firmware 1.11 supports external analog/digital modulation even when its feature
			// string lacks 'M'.
			if ((features.IndexOf('M') >= 0) || (SoftwareVersion == "1.11"))
			{
				modulationModeAvailable[(int)ModulationModes.ExternalAnalog] = true;
				modulationModeAvailable[(int)ModulationModes.ExternalDigital] = true;
				if (features.IndexOf('A') >= 0)
				{
					modulationModeAvailable[(int)ModulationModes.ExternalCombined] = true;
				}
			}
			// Mode 'S' is rewritten to 'C' and then read back, so the switch below never meets
			// 'S'. An empty reply throws IndexOutOfRangeException.
			if (ReadString("M")[0] == 'S') // change old software controlled mode to constant
			{
				WriteString("M", "C");
			}

			char cMode = ReadString("M")[0];
			switch (cMode)
			{
				case 'C':
					modulationMode = ModulationModes.InternalConstant;
					break;
				case 'A':
					modulationMode = ModulationModes.ExternalAnalog;
					break;
				case 'T':
					modulationMode = ModulationModes.ExternalDigital;
					break;
				case 'M':
					modulationMode = ModulationModes.ExternalCombined;
					break;
				default:
					throw new InvalidOperationException("Unknown modulation mode '" + cMode + "' returned by device.");
			}

			featureDescription = "";
			if (features.IndexOf('R') >= 0)
			{
				featureDescription += "Round beam, ";
			}
			if (features.IndexOf('L') >= 0)
			{
				featureDescription += "Wavelock, ";
			}
			if (features.IndexOf('E') >= 0)
			{
				featureDescription += "ECDL laser, ";
			}
			if (features.IndexOf('W') >= 0)
			{
				featureDescription += "Water-cooled, ";
			}
			if (features.IndexOf('B') >= 0)
			{
				featureDescription += "Multi-mode beam, ";
			}
			if (features.IndexOf('S') >= 0)
			{
				featureDescription += "Customized, ";
			}
			if (features.IndexOf('M') >= 0)
			{
				featureDescription += "External modulation, ";
			}
			if (features.IndexOf('A') >= 0)
			{
				featureDescription += "Combined mode modulation, ";
			}
			if (features.IndexOf('C') >= 0)
			{
				featureDescription += "Active temperature control, ";
			}
			if (features.IndexOf('F') >= 0)
			{
				featureDescription += "Electronic function generator, ";
			}
			if (features.IndexOf('H') >= 0)
			{
				featureDescription += "High speed TTL modulation, ";
			}
			if (features.IndexOf('I') >= 0)
			{
				featureDescription += "Variable input levels, ";
			}
			if (features.IndexOf('D') >= 0)
			{
				featureDescription += "Control mode changeable, ";
			}
			if (features.IndexOf('O') >= 0)
			{
				featureDescription += "Power offset variable, ";
			}
			// The trailing ", " left by the last entry is removed, e.g. "Round beam, Wavelock, "
			// becomes "Round beam, Wavelock".
			if (featureDescription != "")
			{
				featureDescription = featureDescription.Substring(0, featureDescription.Length - 2);
			}
		}

		/// <summary>
		/// Closes the connection to the Device.
		/// </summary>
		public override void Close()
		{
			// Close does nothing when not open. Errors from the "BYE" command and from closing the
			// port are ignored, so Close can be used on a device that has been unplugged.
			if (!isOpen) { return; }
			try { port.WriteLine("BYE"); }
			catch { }
			try { port.Close(); }
			catch { }
			isOpen = false;
		}

		public override bool CheckDeviceRemoved()
		{
			if (!isOpen) { return false; }

			// A removal is reported only once. After this returns true, isOpen is false and later
			// calls return false.
			if (port.IsOpen) { return false; }

			isOpen = false;
			return true;
		}

		/// <summary>
		/// Opens the connection to the Device without using the initialisation commands (used for low-lewel debugging).
		/// </summary>
		public virtual void OpenForDebug()
		{
			try
			{
				Open();
			}
			catch
			{
				// If the full Open fails, the raw port is reopened and purged with no handshake,
				// so only raw commands work afterwards.
				lock (port)
				{
					port.Open();
					port.Purge();
					isOpen = true;
				}
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets or set a value determining whether the device is enabled.
		/// </summary>
		public override bool Enabled
		{
			get { return enabled; }
			set
			{
				// The cached value and the event are updated only after the device accepted the
				// command. A rejected write throws and leaves the state as it was.
				WriteInt("O", Convert.ToInt32(value));
				enabled = value;
				OnEnabledChanged();
			}
		}
        
        /// <summary>
		/// Gets the type of the light source (laser, LED, ...).
		/// </summary>
		/// <value>The type of the light source.</value>
        public override LightSourceType Type
        {
            get { return type; }
        }

		/// <summary>
		/// Gets the total operating time of the device.
		/// </summary>
		public override TimeSpan TotalOperatingTime
		{
			get
			{
				string timeString = ReadString("R"); // hours:minutes
				try
				{
					int seperator = timeString.IndexOf(':');
					// Operating time is reported as "hours:minutes". Any malformed reply gives
					// TimeSpan.Zero instead of throwing.
					return new TimeSpan(int.Parse(timeString.Substring(0, seperator), CultureInfo.InvariantCulture), int.Parse(timeString.Substring(seperator + 1), CultureInfo.InvariantCulture), 0);
				}
				catch { return TimeSpan.Zero; }
			}
		}

		/// <summary>
		/// Gets the current device status which is a combination of <see cref="LightSourceStatusFlags"/>.
		/// </summary>
		public override LightSourceStatusFlags Status
		{
			get
			{
				// Only the low four status bits are used here. State 0 while enabled means the
				// emission delay is still running, and that takes precedence over all other flags.
				int state = ReadInt("S") & 0xf;

				if ((state == 0) && enabled) { return LightSourceStatusFlags.TurnOnDelay; }

				LightSourceStatusFlags result = 0;
				if (!enabled) { result |= LightSourceStatusFlags.Disabled; }
				if ((state & 0x2) != 0) { result |= LightSourceStatusFlags.KeyswitchOpen; }
				if ((state & 0x4) != 0) { result |= LightSourceStatusFlags.InterlockOpen; }
				if ((state & 0x8) != 0)
				{
					// Error flags are exclusive: too hot beats too cold, and anything else becomes
					// a generic Error.
					int errorCodes = ReadInt("E");
					if ((errorCodes & 0x01) != 0) { result |= LightSourceStatusFlags.TemperaureTooHigh; }
					else if ((errorCodes & 0x02) != 0) { result |= LightSourceStatusFlags.TemperatureTooLow; }
					else { result |= LightSourceStatusFlags.Error; }
				}
				return result;
			}
		}

		/// <summary>
		/// Gets or sets the output power of the laser.
		/// </summary>
		public override float OutputPower
		{
			get { return outputPower; }
			set
			{
				// Power is checked against MaxOutputPower in the unit of OutputPowerUnit. Zero and
				// the maximum itself are allowed.
				if (value > MaxOutputPower || value < 0)
				{
					throw new ArgumentOutOfRangeException("Output power out of range");
				}
				WriteFloat("P", value);
				outputPower = value;
				OnOutputPowerChanged();
			}
		}

		/// <summary>
		/// Gets or set the current modulation mode of the device.
		/// </summary>
		public override ModulationModes ModulationMode
		{
			get { return modulationMode; }
			set
			{
				if (!modulationModeAvailable[(int)value])
				{
					throw new ArgumentException("Modulation mode not supported by device.");
				}
				char cMode;

				switch (value)
				{
					case ModulationModes.InternalConstant:
						cMode = 'C';
						break;
					case ModulationModes.ExternalAnalog:
						cMode = 'A';
						break;
					case ModulationModes.ExternalDigital:
						cMode = 'T';
						break;
					case ModulationModes.ExternalCombined:
						cMode = 'M';
						break;
					default:
						throw new ArgumentException("Invalid modulation mode value.");
				}
				WriteString("M", cMode.ToString());
				modulationMode = value;
			}
		}

		/// <summary>
		/// The measured temperature.
		/// </summary>
		public virtual float ActualTemperature
		{
			get
			{
				try
				{
					return ReadFloat("T");
				}
				catch (InvalidOperationException ex)
				{
					// Only "Value not available" replies are replaced by the device's own error
					// description. Other errors, or an empty description, rethrow the original
					// exception.
					if (!ex.Message.StartsWith(ValueNotAvailableString, StringComparison.Ordinal)) { throw; }
					string ErrorCodes = OperationErrorString;
					if (ErrorCodes == "") { throw; }
					throw new InvalidOperationException(ErrorCodes);
				}
			}
		}

		/// <summary>
		/// The target temperature.
		/// </summary>
		public virtual float TargetTemperature
		{
			get { return targetTemperature; }
			set
			{
				if (!canSetTargetTemperature)
				{
					throw new InvalidOperationException("Cannot set target temperature");
				}

				// The limits are inclusive, and the device receives the offset from the default
				// temperature.
				if (value > maxTemperature || value < minTemperature)
				{
					throw new ArgumentOutOfRangeException("Temperature value out of range");
				}
				WriteFloat("TO", value - defaultTemperature);
				targetTemperature = value;
				OnTargetTemperatureChanged();
			}
		}

		/// <summary>
		/// Returns a value whether the temperature has reached the target value.
		/// </summary>
		public virtual bool TargetTemperatureReached
		{
			// Bit 0x10 of the status word marks the target temperature as reached, a bit the
			// Status property masks away.
			get { return (ReadInt("S") & 0x10) != 0; }
		}

		/// <summary>
		/// Returns a value whether the device supports setting a target temperature.
		/// </summary>
		public virtual bool CanSetTargetTemperature
		{
			get { return canSetTargetTemperature; }
		}

		/// <summary>
		/// Occurs after the target temperature has been changed.
		/// </summary>
		public event EventHandler TargetTemperatureChanged;
		protected virtual void OnTargetTemperatureChanged()
		{
			if (TargetTemperatureChanged != null) { TargetTemperatureChanged(this, EventArgs.Empty); }
		}

		/// <summary>
		/// Returns the minumum controllable temperature.
		/// </summary>
		public virtual float MinTemperature
		{
			get { return minTemperature; }
		}

		/// <summary>
		/// Returns the maximum controllable temperature.
		/// </summary>
		public virtual float MaxTemperature
		{
			get { return maxTemperature; }
		}

		/// <summary>
		/// Returns the default temperature which is the base for calculation of all other temperatures (e.g. TargetTemperature).
		/// The default temperture depends on the cooling system (e.g. 40 degrees for air cooling, 25 degrees for water cooling
		/// with cool water supply > 15 C)
		/// </summary>
		public virtual float DefaultTemperature
		{
			get { return defaultTemperature; }
		}

		/// <summary>
		/// Gets the hardware version of the device.
		/// </summary>
		public virtual string HardwareVersion
		{
			get { return ReadString("DH"); }
		}

		/// <summary>
		/// Gets the firmware version of the device.
		/// </summary>
		public virtual string SoftwareVersion
		{
			get { return ReadString("DO"); }
		}
        
        /// <summary>
        /// Gets the Model ID of the device.
        /// </summary>
        public virtual string ModelID
        {
            get { return modelID; }
        }
		
		/// <summary>
		/// Gets the configuration of the devices as characters.
		/// </summary>
		public string FeatureDescription
		{
            get { return featureDescription; }
		}

		/// <summary>
		/// Contains a description of the error codes sent by the device.
		/// </summary>
		public string OperationErrorString
		{
			get
			{
				string text = "";
				// Each set bit adds a phrase followed by ", " and the last two characters are cut.
				UInt16 ErrorCode = (UInt16)ReadInt("E");
				if ((ErrorCode & 0x0001) == 0x0001) { text += "laser head temperature too high, "; }
				if ((ErrorCode & 0x0002) == 0x0002) { text += "laser head temperature too low, "; }
				if ((ErrorCode & 0x0004) == 0x0004) { text += "temperature sensor cable broken, "; }
				if ((ErrorCode & 0x0008) == 0x0008) { text += "temperature sensor shortened, "; }
				if ((ErrorCode & 0x0010) == 0x0010) { text += "laser driver temperature too high, "; }
				if ((ErrorCode & 0x0020) == 0x0020) { text += "TEC controller temperature too high, "; }
				if ((ErrorCode & 0x0040) == 0x0040) { text += "laser current too high, "; }
				if ((ErrorCode & 0x0080) == 0x0080) { text += "fatal internal error " + ReadString("IE") + ", "; }
				if (text == "") { return ""; }
				return text.Substring(0, text.Length - 2);
			}
		}
		#endregion

		#region Parameter control Methods
		/// <summary>
		/// Stars the device bootloader for firmware update.
		/// </summary>
		/// <param name="password">The password.</param>
		public virtual void StartIspBootloader(string password)
		{
			if (!isOpen) { throw new InvalidOperationException("Device connection is closed."); }

			// The bootloader command is sent directly. After the reply and a short pause the
			// buffers are purged and the port is closed, so the object must be opened again
			// afterwards.
			lastcmd = "UPDATE=" + password;
			port.WriteLine(lastcmd);
			ReadReply();
			System.Threading.Thread.Sleep(50);
			port.Purge();
			port.Close();
			isOpen = false;
		}
		#endregion

		protected virtual float ReadFloat(string command)
		{
			return float.Parse(ReadString(command), CultureInfo.InvariantCulture);
		}

		protected virtual int ReadInt(string command)
		{
			string hexString = ReadString(command);
			// A reply such as "0x1A" is parsed as hex. Anything else is parsed as invariant
			// decimal.
			if (hexString.Length > 2 && hexString[1] == 'x')
			{
				return Convert.ToInt32(hexString, 16);
			}
			else { return Convert.ToInt32(hexString, CultureInfo.InvariantCulture); }
		}

		public virtual string ReadString(string command)
		{
			if (!isOpen) { throw new InvalidOperationException("Device connection is closed."); }

			lastcmd = command + "?";
			port.WriteLine(lastcmd);
			return ReadReply();
		}

		protected virtual void WriteFloat(string command, float value)
		{
			// Floats are sent with one decimal place, so 12.34 is sent as "12.3".
			WriteString(command, value.ToString("0.0", NumberFormatInfo.InvariantInfo));
		}

		protected virtual void WriteInt(string command, int value)
		{
			WriteString(command, value.ToString(CultureInfo.InvariantCulture));
		}

		public virtual void WriteString(string command, string value)
		{
			if (!isOpen) { throw new InvalidOperationException("Device connection is closed."); }

			// Commands with no value are sent bare. Any non-empty reply to a write counts as a
			// protocol error.
			if (string.IsNullOrEmpty(value)) { lastcmd = command; }
			else { lastcmd = command + "=" + value; }
			port.WriteLine(lastcmd);
			string result = ReadReply();
			if (!string.IsNullOrEmpty(result))
			{
				throw new DeviceCommunicationException("Unexpected reply from device: '" + result + "'");
			}
		}

		protected virtual string ReadReply()
		{
			// Replies start with a status digit. On '0' the data starts at index 2, e.g. "0 12.5"
			// gives "12.5". Any other digit becomes an exception that includes the last command.
			string result = port.ReadLine();
			if (result == "") { throw new DeviceCommunicationException("No reply from device."); }
			char errorCode = result[0];
			if (errorCode == '0')
			{
				if (result.Length > 2) { return result.Substring(2); }
				else { return ""; }
			}
			string description = " when sending command '" + lastcmd + "'";
			switch (errorCode)
			{
				case '1':
					throw new InvalidOperationException("Invalid command" + description);
				case '2':
					throw new InvalidOperationException("Parameter error" + description);
				case '3':
					throw new InvalidOperationException("Invalid value" + description);
				case '4':
					throw new InvalidOperationException("Invalid code" + description);
				case '5':
					throw new InvalidOperationException("Device locked" + description);
				case '6':
					throw new InvalidOperationException("Function not supported" + description);
				case '7':
					throw new DeviceCommunicationException("Communication time out" + description);
				case '8':
					// This message prefix is what ActualTemperature checks for, so the two must
					// stay identical.
					throw new InvalidOperationException(ValueNotAvailableString + description);
				default:
					throw new Exception("Unknown error '" + errorCode + "'" + description);
			}
		}

		private string ftdiSerialNo;
		private bool enabled;
		private float outputPower;
		private ModulationModes modulationMode;
		private float targetTemperature;

		protected CommunicationInterface port;
		protected bool canSetTargetTemperature = false;
		protected float minTemperature;
		protected float maxTemperature;
		protected float defaultTemperature;
		protected float MinFirmwareVersionRequired = 1.01F;

		private LightSourceType type = LightSourceType.Laser;
		private string modelID = "";
		private string featureDescription = "";
		string ValueNotAvailableString = "Value not available";
		private string lastcmd;
	}
}
