using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Globalization;

namespace MelnoDex
{
    /// <summary>
    /// Encapsulates a RENVORA spectrometer device.
    /// </summary>
    public class RenvoraSpectrometer : ThreadedCalibratedSpectrometer
    {
        /// <summary>
        /// Globally Unique Identifier (GUID) of RENVORA spectrometers in Windows USB driver.
        /// </summary>
        public static Guid InterfaceClassGuid = new Guid("{967B3969-AF03-4e3d-A44E-F9A066A71DC6}");
        private static string[] VendorProductIDs = new string[] { "Vid_0403&Pid_90CF",       // Qwave
                                                "Vid_0403&Pid_90CE",        // Qmini
                                                "Vid_1992&Pid_90CF",        // IxnoRen-Mini
                                                "Vid_1992&Pid_90CE"         // IxnoRen-Micro
                                              };
        private static string[] Descriptions = new string[] { "Qwave", "Qmini", "IxnoRen-Mini", "IxnoRen-Micro" };
        const int MinFirmwareRequired = 0x010206;
        const int MinFirmwarePulsedDuringExp = 0x010303;
        const int MinFirmwareBufferingProtocol = 0x010308;
        const int MinFirmwareFtdiWorkaround = 0x010501;

        const int CalibrPageSize = 0x400;
        const int CalibrMaxPages = 0x3f;
        const int CalibrFactoryStartPage = 0;
        const int CalibrUserStartPage = 0x40; //64
        int CalibrPageSizeMinusOne = CalibrPageSize - 1;

        string devicePath;
        protected CommunicationInterface ftdi;
        DateTime timeStampLastSpec = DateTime.MinValue;
        int model, versioncode;
        float exposureTime;

        /// <summary>
        /// Searches attached RENVORA spectrometers in Windows USB driver.
        /// </summary>
        /// <returns>An array of found spectrometers.</returns>
        public static RenvoraSpectrometer[] SearchDevices()
        {
            return SearchDevices(true);
        }

        /// <summary>
        /// Searches attached RENVORA spectrometers over USB driver or serial port.
        /// </summary>
        /// <param name="ActiveScan">true = search only devices in the USB driver; 
        ///            false = additionally add every COM port that can be opened</param>
        /// <returns>An array of found spectrometers.</returns>
        public static RenvoraSpectrometer[] SearchDevices(bool ActiveScan)
        {
            List<RenvoraSpectrometer> foundDevices = new List<RenvoraSpectrometer>();

            string[] DevicePaths = WinUsbInterface.GetUsbDevicePaths(null, InterfaceClassGuid);
            foreach (string path in DevicePaths)
            {
                RenvoraSpectrometer spec = new RenvoraSpectrometer(path);
                // USB entries with an empty product string are skipped.
                if (spec.ModelName != "")
                    foundDevices.Add(spec);
            }

            // With ActiveScan false, every COM port that can be opened is added, without checking
            // that a spectrometer answers on it.
            if (!ActiveScan)
            {
                // get all available ports
                string[] portnames = SerialPort.GetPortNames();

                // find out which ports can be opened
                foreach (string portname in portnames)
                {
                    if (portname.StartsWith("COM"))
                    {
                        // try to open the port
                        try
                        {
                            SerialPort serport = new SerialPort();
                            serport.PortName = portname;
                            // Opening and closing at once only tests availability. A port in use
                            // throws and is skipped.
                            serport.Open();
                            serport.Close();
                            RenvoraSpectrometer spec = new RenvoraSpectrometer(portname);
                            foundDevices.Add(spec);
                        }
                        catch
                        {
                            // can't open port - maybe it is already in use
                        }
                    }
                }

            }

            return foundDevices.ToArray();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="DevicePath">A device ID. It will typically be a string like "\\\\?\\usb#vid_0403&amp;pid_90cf#qw00099#{967b3969-af03-4e3d-a44e-f9a066a71dc6}" (driver mode) or "COM1" (serial port).</param>
        public RenvoraSpectrometer(string DevicePath)
        {
            devicePath = DevicePath;
            
            // Any path starting with "COM" selects the serial-port link at 57600 baud. Model name
            // and model number are placeholders until Open reads the real values; 206 passes the
            // model check in Open.
            if (DevicePath.StartsWith("COM"))
            {
                portName = DevicePath;
                ftdi = new SerialPortInterface(portName);
                ((SerialPortInterface)ftdi).BaudRate = 57600;
                ftdi.Timeout = 1000;
                modelName = "Qwave or Qmini";
                manufacturer = "RENVORA Selbetor";
                model = 206;
            }
            else
            {
                // create device object with the given path
                ftdi = new FtdiWinUsbInterface(devicePath);
                ((FtdiWinUsbInterface)ftdi).BaudRate = 3000000;
                modelName = ((FtdiWinUsbInterface)ftdi).Product ;
                manufacturer = ((FtdiWinUsbInterface)ftdi).Manufacturer;
                string ftdiserno = ((FtdiWinUsbInterface)ftdi).SerialNumber;
                // The first two characters of the serial number select the model, and the rest
                // minus leading zeros becomes serialNo. For example, "QW00099" gives model 201 and
                // serial "99". A two-character serial sets the model but leaves serialNo
                // untouched.
                if (ftdiserno.Length > 2)
                    serialNo = ftdiserno.Substring(2).TrimStart(new char[] { '0' }); // strip 'QW' / 'QM' and strip leading 0
                // derive model from serial number prefix
                if (ftdiserno.Length > 1)
                {
                    switch (ftdiserno.Substring(0, 2))
                    {
                        case "QW":
                            model = 201;
                            break;
                        case "QM":
                            model = 202;
                            break;
                        default:
                            break;
                    }
                    // Product names with this prefix shift the model by 8000, for example 201 to
                    // 8201. SaveCalibration depends on those numbers.
                    if (modelName.StartsWith("Ava"))
                        model += 8000;
                }
            }

            // For serial-port devices this cast yields null, so the aux members only work over the
            // USB driver.
            auxInterface = new auxInterfaceClass(ftdi as FtdiWinUsbInterface);

            maxAveraging = 10000;

            numIOPins = 4;
        }

        /// <summary>
        /// Device ID of the spectrometer.
        /// </summary>
        public string DevicePath
        {
            get { return devicePath; }
        }

        /// <summary>
        /// Checks whether the given device object has the same ID as this object.
        /// </summary>
        /// <param name="OtherDevice">The other device to check.</param>
        /// <returns>true if both objects have the same ID, false otherwise.</returns>
        public override bool IsSameDeviceAs(Device OtherDevice)
        {
            if (OtherDevice == null)
                throw new NullReferenceException();
            if (!(OtherDevice is RenvoraSpectrometer))
                return false;
            // Device paths are compared as exact, case-sensitive strings.
            return ((OtherDevice as RenvoraSpectrometer).DevicePath == devicePath);
        }

        bool useTrigger;
        auxInterfaceClass auxInterface;

        /// <summary>
        /// Opens the connection to the device. The device ID (see member 'DevicePath') must be set before calling this.
        /// </summary>
        public override void Open()
        {
            // Closing first lets Open be called on an already open device and start from a clean
            // state.
            Close();

            lock (ftdi)
            {
                ftdi.Open();
                isOpen = true;
            }

            try
            {
                // try to find out model (send command DI, try one more time if that fails)
                string desc = "";
                try
                {
                    desc = ReadString("DI");
                }
                catch (Exception ex)
                {
                    // The DI query is retried once. If the retry also fails, the message of the
                    // first failure is reported.
                    try
                    {
                        desc = ReadString("DI");
                    }
                    catch
                    {
                        throw new DeviceNotFoundException("Device does not respond (" + ex.Message + ").");
                    }
                }

                // Skips the first two characters of the DI reply; the rest must be a plain
                // integer. A parse failure is caught by the outer catch, which closes the
                // connection and rethrows.
                model = int.Parse(desc.Substring(2), NumberFormatInfo.InvariantInfo);

                // check range for single-ccd devices
                if (((model / 100) % 10) != 2)
                {
                    throw new DeviceNotFoundException("Device " + desc + " not supported.");
                }

                // The device must receive BDR=230400 at the current rate before the local port
                // switches. The pause gives it time to change over. Close reverses this so the
                // next Open starts at 57600 again.
                if (ftdi is SerialPortInterface)
                {
                    // set higher baud rate
                    WriteInteger("BDR", 230400);
                    ((SerialPortInterface)ftdi).BaudRate = 230400;
                    Thread.Sleep(50);
                }

                // read data from device
                modelName = ReadString("DT");
                serialNo = ReadString("DS");

                string[] SW = SoftwareVersion.Split('.'); // returns three separate values in an array: [Major][Sub][Build]
                if (SW.Length != 3)
                    throw new DeviceCommunicationException("Can't parse firmware version");
                // Packs major.sub.build into one comparable integer, one byte each for sub and
                // build. For example, "1.3.8" becomes 0x010308, which is
                // MinFirmwareBufferingProtocol.
                versioncode = int.Parse(SW[0]) * 65536 + int.Parse(SW[1], NumberFormatInfo.InvariantInfo) * 256 + 
                    int.Parse(SW[2], NumberFormatInfo.InvariantInfo);

                if (versioncode < MinFirmwareRequired)
                    throw new FirmwareTooOldException("The device firmware version " + SoftwareVersion + " is too old for this driver.");
                // read spec related values
                numRealPixels = ReadInteger("DP");
                numDataValues = ReadInteger("DC");
                firstDarkPixel = ReadInteger("DDD");
                numDarkPixels = ReadInteger("DDN");
                firstRealPixel = ReadInteger("DDF");
                mirrorSpectrum = (ReadInteger("DR") != 0);
                availableProcessingSteps = SpectrometerProcessing.AdjustOffset |
                                           SpectrometerProcessing.CorrectNonlinearity |
                                           SpectrometerProcessing.SubtractDark |
                                           SpectrometerProcessing.RemoveTemporaryBadPixels |
                                           SpectrometerProcessing.NormalizeExposureTime |
                                           SpectrometerProcessing.SensitivityCalibration |
                                           SpectrometerProcessing.SensitivitySmoothing |
                                           SpectrometerProcessing.ScaleTo16BitRange;
                defaultProcessingSteps = SpectrometerProcessing.AdjustOffset |
                                         SpectrometerProcessing.CorrectNonlinearity |
                                         SpectrometerProcessing.SubtractDark |
                                         SpectrometerProcessing.NormalizeExposureTime |
                                         SpectrometerProcessing.SensitivitySmoothing;
                int procsteps = ReadInteger("GP");
                // Only the device bits in mask 0x190 are kept. ScaleTo16BitRange and
                // RemoveTemporaryBadPixels are always added, whatever the device reports.
                processingSteps = (SpectrometerProcessing)((int)SpectrometerProcessing.ScaleTo16BitRange |
                    (int)SpectrometerProcessing.RemoveTemporaryBadPixels | (procsteps & 0x190));
                // The value equals the field, so no GP is sent. The assignment is needed to set
                // pixelCount through the setter.
                ProcessingSteps = processingSteps;

                minExposureTime = ReadInteger("LTN") * 0.000001f;
                maxExposureTime = ReadInteger("LTP") * 0.000001f;
                manufacturer = ReadString("DM");
                averaging = 1;
                exposureTime = ReadInteger("T") * 0.000001F;
                InitializePort();
                maxCcdValue = ReadInteger("DV");

                // Buffer sizes must match ReadData's expected length exactly: 2 bytes per value
                // plus a checksum byte, and from MinFirmwareBufferingProtocol on, a 32-byte header
                // in front.
                if (versioncode < MinFirmwareBufferingProtocol)
                {
                    // buffer size = spectrum size + checksum
                    threadReadBuffer = new byte[numDataValues * 2 + 1];
                }
                else
                {
                    // buffer size = header of 32 bytes + data block + checksum
                    threadReadBuffer = new byte[numDataValues * 2 + 32 + 1];
                }

                threadNumValues = numDataValues;

                // base.Open runs only after threadReadBuffer and threadNumValues are set, since
                // the acquisition thread reads them.
                base.Open();
                
                if (ftdi is SerialPortInterface)
                    WriteCommand("RES");
                else  if (versioncode >= MinFirmwareFtdiWorkaround)
                    WriteCommand("RSTX");
                else
                    WriteCommand("RST");

                // A communication error while reading calibration pages is rethrown with a hint
                // about USB power. The outer catch still closes the connection.
                try
                {
                    LoadUserCalibration();
                    // True only if every factory page passes its checksum.
                    canRestoreFactoryCalibration = (ReadCalibrPages(CalibrFactoryStartPage) != null);
                    if (CanUseSensitivityCalibration)
                        CalculateSensitivitySmoothing();
                }
                catch (DeviceCommunicationException ex)
                {
                    // alert the user to increase USB current limit in power options
                    throw new DeviceCommunicationException(ex.Message + Environment.NewLine + Environment.NewLine + " Please make sure the USB bus can supply enough power for the device.");
                }
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Resets the device and purges all buffers.
        /// </summary>
        public void Reset()
        {
            // The purge and the reset command take the lock separately so CancelExposure can take
            // it in between.
            lock (ftdi)
            {
                ftdi.Purge();
            }

            CancelExposure();

            lock (ftdi)
            {
                if (ftdi is SerialPortInterface)
                    WriteCommand("RES");
                else if (versioncode >= MinFirmwareFtdiWorkaround)
                    WriteCommand("RSTX");
                else
                    WriteCommand("RST");
            }
        }

        /// <summary>
        /// Closes the connection to the device if it is open. When the device is not needed anymore, this method should be called to release the communication port for use by other software.
        /// </summary>
		public override void Close() 
		{
            SetStatus(SpectrometerStatus.Closed);

            if (isOpen)
            {
                lock (ftdi)
                {
                    try
                    {
                        // Errors while saying goodbye are ignored so the port is still released
                        // when the device no longer answers.
                        WriteCommand("BYE");
                        if (ftdi is SerialPortInterface)
                        {
                            WriteInteger("BDR", 57600); // reset to default baud rate
                            ((SerialPortInterface)ftdi).BaudRate = 57600;
                            Thread.Sleep(50);
                        }
                    }
                    catch
                    {
                    }

                    ftdi.Close();
                    isOpen = false;
                }
            }
		}

        /// <summary>
        /// Check if the device was unplugged.
        /// </summary>
        /// <returns>true when device has gone, false otherwise.</returns>
        public override bool CheckDeviceRemoved()
        {
            if (!isOpen)
                return false;

            // Serial device: gone when the port is no longer open. USB device: gone when its path
            // is missing from a fresh enumeration. Either way the connection is closed and marked
            // closed.
            if (ftdi is SerialPortInterface)
            {
                if (ftdi.IsOpen)
                    return false;
            }
            else
            {
                string[] DevicePaths = WinUsbInterface.GetUsbDevicePaths(null, InterfaceClassGuid);
                {
                    foreach (string path in DevicePaths)
                    {
                        if (path == devicePath)
                            return false;
                    }
                }
            }
            SetStatus(SpectrometerStatus.Closed);
            ftdi.Close();
            isOpen = false;

            return true;
        }
        
        /// <summary>
        /// Keeps calling thread busy so other threads can't access COM port.
        /// </summary>
        /// <param name="Milliseconds">Number of milliseconds to pause calling thread.</param>
        public void BlockCommunication(int Milliseconds)
        {
            // Holding the lock makes every other command wait until the sleep ends.
            lock (ftdi)
            {
                Thread.Sleep(Milliseconds);
            }
        }

        /// <summary>
        /// Opens connection to device, even if it doesn't respond. This is meant for debugging sessions.
        /// </summary>
        public void OpenForDebug()
        {
            try
            {
                Open();
            }
            catch
            {
                // Open's own catch has already closed the link, so it is reopened here. Fixed
                // exposure limits are set and reset errors are ignored, leaving the object usable
                // against a silent device.
                lock (ftdi)
                {
                    ftdi.Open();
                    base.Open();
                    isOpen = true;

                    minExposureTime = 0.001F;
                    maxExposureTime = 100.00F;

                    if (ftdi is SerialPortInterface)
                    {
                        try
                        {
                            WriteCommand("RES");
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            WriteCommand("RST");
                        }
                        catch
                        {
                            try
                            {
                                WriteCommand("RES");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Initiates firmware download in device boot loader.
        /// </summary>
        /// <param name="password">Password number to start isp boot loader.</param>
        public void StartIspBootloader(int password)
        {
            if (Status > SpectrometerStatus.Idle)
                throw new InvalidOperationException("Spectrometer is not idle");
            Close();

            lock (ftdi)
            {
                try
                {
                    // Flow control is off while talking to a device that may already be in the
                    // boot loader. It is restored in finally, and the connection is always closed
                    // afterwards.
                    if (ftdi is FtdiWinUsbInterface)
                        ((FtdiWinUsbInterface)ftdi).SoftwareFlowControl = false; // we don't know if we are in isp boot loader or the normal program

                    ftdi.Open();
                    isOpen = true;

                    // An empty line ends any half-received command, and the purge drops its reply
                    // before UPDT is sent. The second purge discards whatever arrives during the
                    // 200 ms wait.
                    ftdi.WriteLine(""); // cancel any pending instructions
                    Thread.Sleep(20);
                    ftdi.Purge(); // remove buffered characters
                    WriteInteger("UPDT", password);
                    Thread.Sleep(200);
                    ftdi.Purge(); // remove buffered characters
                }
                finally
                {
                    ftdi.Close();
                    isOpen = false;
                    if (ftdi is FtdiWinUsbInterface)
                        ((FtdiWinUsbInterface)ftdi).SoftwareFlowControl = true;
                }
            }
        }
        
        /// <summary>
        /// Reinitializes spectrometer and program (e.g. after firmware update).
        /// </summary>
        public void DeviceReset()
        {
            // The rate goes back to 57600 before SRES, and the link stays at that rate afterwards.
            if (ftdi is SerialPortInterface)
            {
                WriteInteger("BDR", 57600); // reset to default baud rate
                ((SerialPortInterface)ftdi).BaudRate = 57600;
                Thread.Sleep(50);
            }

            //program -> spectrometer init with response
            WriteCommand("SRES");

            Thread.Sleep(200); // give device some time for recovery

            // wait for initialization and set values equal
            ExposureTime = exposureTime;
        }

        /// <summary>
        /// Gets the device's hardware version number.
        /// </summary>
        public override string HardwareVersion
        {
            get { return ReadString("DH"); }
        }
      
        /// <summary>
        /// Gets the software version number of the device.
        /// </summary>
        public override string SoftwareVersion
        {
            get { return ReadString("DO"); }
        }

        /// <summary>
        /// Gets the identifier of the spectrometer model, device and sensor type.
        /// </summary>
        public override string ModelID
        {
            get { return "ID" + model.ToString("0000", NumberFormatInfo.InvariantInfo); }
        }

        /// <summary>
        /// Indicates that the temperature of the optical bench can be read.
        /// </summary>
        public override bool CanReadTemperature { get { return true; } }

        /// <summary>
        /// Gets the temperature of the optical bench (heat sink).
        /// </summary>
        public override float Temperature
        {
            get
            {
                int adval = ReadInteger("TMP");
                return CalcTemperature(adval);
            }
        }

        float CalcTemperature(int adval)
        {
            // The ADC value (0..1023) is scaled to 3.3 V and run through an NTC divider with a 10
            // kΩ reference. For example, adval 465 gives 1.5 V, R = 10 kΩ and 25 °C. At adval 930
            // (3 V) the divider denominator reaches zero, and above it the resistance is negative,
            // so the result is no longer a finite temperature.
            float volt = (float)(adval / 1023.0 * 3.3);

            // compute resistance (calculate divider equation for R (NTC))
            float thermistorResistance = (float)(10000 * volt / (3 - volt));

            // calculate temperature
            // Adafruit equation: Temp = 1 / {1/[273.15 + 25] + ln(R/10000)/3380} - 273.15;
            return (1f / (float)((1 / (273.15 + 25)) + Math.Log((thermistorResistance / 10000)) / 3380)) - 273.15f;
        }

        /// <summary>
        /// Checks if the temperature is close enough to recorded temperatures in the calibration.
        /// </summary>
        /// <param name="wavelengths">Returns true if temperature is ok for wavelength calibration</param>
        /// <param name="nonlinearity">Returns true if temperature is ok for nonlinearity calibration</param>
        /// <param name="darkSpectra">Returns true if temperature is ok for dark spectrum calibration</param>
        /// <param name="sensitivity">Returns true if temperature is ok for sensitivity calibration</param>
        /// <returns>true if temperature is ok for all calibrations, false otherwise.</returns>
        public override bool CheckTemperature(out bool wavelengths, out bool nonlinearity, out bool darkSpectra, out bool sensitivity)
        {
            float temp = Temperature;
            // A NaN calibration temperature (none recorded) counts as within range. Dark spectra
            // allow 8 degrees of difference, the other calibrations 20.
            wavelengths = Single.IsNaN(calibrationTemperatureWavelengths) || Math.Abs(temp - calibrationTemperatureWavelengths) < 20;
            nonlinearity = Single.IsNaN(calibrationTemperatureNonlinearity) || Math.Abs(temp - calibrationTemperatureNonlinearity) < 20;
            darkSpectra = Single.IsNaN(calibrationTemperatureDarkSpectra) || Math.Abs(temp - calibrationTemperatureDarkSpectra) < 8;
            sensitivity = Single.IsNaN(calibrationTemperatureSensitivity) || Math.Abs(temp - calibrationTemperatureSensitivity) < 20;
            return wavelengths && nonlinearity && darkSpectra && sensitivity;
        }

        #region General spectrometer settings
        /// <summary>
        /// Gets and sets processing steps to be applied to spectra on the device.
        /// </summary>
        /// <remarks>The device only supports certain processing steps. If a value is given that is not supportet, an exception will be thrown.</remarks>
        public override SpectrometerProcessing ProcessingSteps { 
            get { return processingSteps; }
            set
            {
                if (value != processingSteps)
                {
                    WriteInteger("GP", (int)value);
                    processingSteps = value;
                }

                // pixelCount follows AdjustOffset on every assignment, even when GP was not
                // resent. Off uses numDataValues, on uses numRealPixels.
                if ((processingSteps & SpectrometerProcessing.AdjustOffset) == 0)
                    pixelCount = numDataValues;
                else
                    pixelCount = numRealPixels;
            }
        }

        /// <summary>
        /// Gets and sets the exposure (integration) time of the device in seconds.
        /// </summary>
        public override float ExposureTime
        {
            get { return exposureTime; }
            set
            {
                if (value > maxExposureTime)
                    throw new ArgumentOutOfRangeException("New exposure time is too large");
                if (value < minExposureTime)
                    throw new ArgumentOutOfRangeException("New exposure time is too small");

                exposureTime = value;
                // Seconds are converted to whole microseconds, rounded to nearest. For example,
                // 0.0015 s sends T=1500. The limits checked above come from LTN/LTP, which are
                // also in microseconds.
                WriteInteger("T", (int)(exposureTime * 1000000.0f + 0.5f));
                OnExposureTimeChanged();
            }
        }

        /// <summary>
        /// Starts an exposure (acquisition of one spectrum or several spectra, if averaging is used). 
        /// If the device is configured to wait for a trigger signal, it will switch to the status 'WaitingForTrigger'. 
        /// Otherwise it will start the exposure immediately.
        /// </summary>
        /// <remarks>This method throws an exception if the device is not ready to accept a new exposure.</remarks>
        public override void StartExposure()
        {
            // check if trigger input pin is configured as input
            if (useTrigger && (pinConfig[triggerPin] != SpectrometerIOConfiguration.Input))
                throw new InvalidOperationException("Trigger pin is not configured as input.");

            base.StartExposure();
        }
        #endregion

        #region Threaded acquisition

        // extra variables needed in background thread
        byte[] threadReadBuffer;
        int threadNumValues, threadMaxLevel, threadMinLevel;
        int threadNumExposures;
        protected int maxCcdValue;
        DateTime threadTimeStampFirstExp;
        uint timeStampSyncTick;
        DateTime timeStampSyncTime;

        /// <summary>
        /// Gets the remaining number of spectra that the device will return after an exposure is started, not including the ones already recorded.
        /// Only applicable when external trigger mode is active.
        /// </summary>
        public override int RemainingExposures
        {
            get
            {
                int returnVar;
                // Newer firmware keeps the count itself and is queried. Older firmware uses the
                // local counter.
                if (versioncode >= MinFirmwareBufferingProtocol)
                    lock (ftdi)
                        returnVar = ReadInteger("RE");
                else
                    lock (remainingExposuresLock)
                        returnVar = remainingExposures;
                return returnVar;
            }
        }

        /// <summary>
        /// Place anything here that needs to be done in the background thread before the scan process is started.
        /// </summary>
        protected override void threadStartExposure(bool UseTrigger)
        {
            threadAveraging = averaging;
            threadExposureTime = exposureTime;

            if (versioncode >= MinFirmwareBufferingProtocol)
            {
                lock (remainingExposuresLock)
                {
                    // A negative count is passed to STX unchanged. Otherwise the device is told
                    // the total number of single exposures, (remaining + 1) × averaging; for
                    // example, 2 remaining at averaging 10 sends STX=30. The local counter is then
                    // cleared because the device now keeps the count.
                    if (remainingExposures < 0)
                        WriteInteger("STX", remainingExposures);
                    else
                        WriteInteger("STX", (remainingExposures + 1) * threadAveraging);
                    remainingExposures = 0;
                }
            }
            else
                WriteCommand("ST");

            threadSpecBuffer = new float[threadNumValues];
            threadNumExposures = 0;
            threadMaxLevel = 0;
            // 65536 lies above every 16-bit sample, so the first sample always becomes the
            // minimum.
            threadMinLevel = 65536;
        }

        /// <summary>
        /// Place anything here that needs to be done in the background thread to cancel the scan process.
        /// </summary>
        protected override void threadCancelExposure()
        {
            WriteCommand("CL");
        }

        /// <summary>
        /// Place anything here that needs to be done in the background thread to poll the status and read data.
        /// </summary>
        protected override SpectrometerStatus threadReadStatusAndData(out bool NewSpectrumAvailable, out bool CanSleep)
        {
            int spectrumStatus;
            NewSpectrumAvailable = false;
            CanSleep = false;

            if (versioncode < MinFirmwareBufferingProtocol)
            {
                spectrumStatus = ReadInteger("S");
                switch(spectrumStatus)
                {
                    case 1: // VALID TRIGGER
                        return SpectrometerStatus.WaitingForTrigger;
                    case 2: // SPECTRUM IN PROGRESS
                        return SpectrometerStatus.TakingSpectrum;
                    case 0: // NO EXPOSURE
                        if (Status > SpectrometerStatus.Idle)
                            throw new InvalidOperationException("The exposure was interrupted.");
                        CanSleep = true;
                        return SpectrometerStatus.Idle;
                    case 3: // SPECTRUM DATA READY
                        ReadData("R", threadReadBuffer);
                        int offset = 0;
                        // This is a byte sum, so it wraps modulo 256. It is compared with the
                        // single trailing byte of the buffer.
                        byte checksum = 0; // spectrometer protocol: checksum contains only spectrum data bytes, not the status byte
                        for (int i = 0; i < threadNumValues; i++)
                        {
                            checksum += threadReadBuffer[offset];
                            checksum += threadReadBuffer[offset + 1];
                            // The low byte comes first: the two offset++ are evaluated left to
                            // right. The checksum above is summed before offset moves, over the
                            // same two bytes.
                            int s = threadReadBuffer[offset++] + 256 * threadReadBuffer[offset++];
                            threadSpecBuffer[i] += s;
                            if (s > threadMaxLevel) threadMaxLevel = s;
                            if (s < threadMinLevel) threadMinLevel = s;
                        }
                        if (threadReadBuffer[threadReadBuffer.Length - 1] != checksum)
                            throw new DeviceCommunicationException("Checksum error when reading spectrum.");

                        threadNumExposures++;
                        if (threadNumExposures >= threadAveraging)
                        {
                            SpectrumData data = new SpectrumData();
                            data.Spectrum = threadSpecBuffer;
                            data.ExposureTime = threadExposureTime;
                            data.Averaging = threadAveraging;
                            data.SaturationValue = maxCcdValue;
                            // LoadLevel is the signal span relative to the headroom above the
                            // minimum. For example, max 30000, min 1000 and maxCcdValue 65535 give
                            // 29000 / 64535 ≈ 0.45.
                            data.LoadLevel = (float)(threadMaxLevel - threadMinLevel) /
                                (maxCcdValue - threadMinLevel);
                            data.Temperature = Temperature;
                            // The old protocol has no device time stamp. The time is back-dated
                            // from the moment of reading by exposure time × averaging.
                            data.TimeStamp = DateTime.Now - TimeSpan.FromSeconds(data.ExposureTime * data.Averaging);
                            lock (spectraQueue)
                                spectraQueue.Enqueue(data);
                            NewSpectrumAvailable = true;
                            CanSleep = true;
                            return SpectrometerStatus.Idle;
                        }
                        else
                        {
                            WriteCommand("ST");
                            return SpectrometerStatus.TakingSpectrum;
                        }
                    default:
                        throw new Exception("Device status " + spectrumStatus.ToString() + " unknown");
                }
            }

            int status = ReadInteger("SX");
            spectrumStatus = status & 0xFF;
            // The SX reply packs two values: the low byte is the acquisition state and the higher
            // bits count the spectra waiting in the device buffer. For example, 0x0302 means 3
            // buffered spectra with state 2 (in progress).
            int spectra = status >> 8;
            for (int sp = 0; sp < spectra; sp++)
            {
                ReadData("RX", threadReadBuffer);

                // In this protocol each spectrum block starts after a 32-byte header. Header
                // offsets used below: 4 buffer count, 8 tick, 16 temperature ADC value, 28
                // dropped-spectrum flag.
                int offset = 32;
                byte checksum = 0;
                for (int i = 0; i < threadNumValues; i++)
                {
                    checksum += threadReadBuffer[offset];
                    checksum += threadReadBuffer[offset + 1];
                    int s = threadReadBuffer[offset++] + 256 * threadReadBuffer[offset++];
                    threadSpecBuffer[i] += s;
                    if (s > threadMaxLevel) threadMaxLevel = s;
                    if (s < threadMinLevel) threadMinLevel = s;
                }
                if (threadReadBuffer[threadReadBuffer.Length - 1] != checksum)
                    throw new DeviceCommunicationException("Checksum error when reading spectrum.");

                if (threadNumExposures == 0)
                {
                    // the first spectrum: record time stamp and synchronize device tick with PC clock
                    DateTime workingTimeStampThisSpec = DateTime.Now;
                    // The device tick is resynchronised with the PC clock only when more than 9 s
                    // have passed since the last first spectrum. Spectra closer together reuse the
                    // earlier sync pair, so a burst of spectra shares one time base.
                    if (workingTimeStampThisSpec - timeStampLastSpec > TimeSpan.FromSeconds(9))
                    {
                        timeStampSyncTick = (uint)ReadInteger("TK");
                        timeStampSyncTime = workingTimeStampThisSpec;
                    }
                    timeStampLastSpec = workingTimeStampThisSpec;

                    // The header holds the device tick of this spectrum at offset 8, counted in
                    // 0.01 s. The uint difference is cast to int, so a tick counter that wrapped
                    // past zero still gives a small signed offset. For example, sync tick 1000 and
                    // spectrum tick 1250 put the spectrum 2.5 s after the sync time.
                    uint timeStampTickFirstSpec = BitConverter.ToUInt32(threadReadBuffer, 8);
                    threadTimeStampFirstExp = timeStampSyncTime + 
                        TimeSpan.FromSeconds((int)(timeStampTickFirstSpec - timeStampSyncTick) * 0.01f);
                }

                threadNumExposures++;
                if (threadNumExposures >= threadAveraging)
                {
                    SpectrumData data = new SpectrumData();
                    data.TimeStamp = threadTimeStampFirstExp;
                    data.Spectrum = threadSpecBuffer;
                    data.ExposureTime = threadExposureTime;
                    data.Averaging = threadAveraging;
                    data.SaturationValue = maxCcdValue;
                    data.LoadLevel = (float)(threadMaxLevel - threadMinLevel) /
                        (maxCcdValue - threadMinLevel);
                    data.Temperature = CalcTemperature(BitConverter.ToInt32(threadReadBuffer, 16));
                    data.BufferCount = BitConverter.ToInt32(threadReadBuffer, 4);
                    lock (spectraQueue)
                        spectraQueue.Enqueue(data);
                    if (threadReadBuffer[28] != 0)
                        spectrumDropped = true;

                    // more spectra will follow
                    if ((spectrumStatus > 0) || (sp < (spectra - 1)))
                    {
                        threadSpecBuffer = new float[threadNumValues];
                        threadMaxLevel = 0;
                        threadMinLevel = 65536;
                    }

                    threadNumExposures = 0;
                    NewSpectrumAvailable = true;
                }
            }

            switch (spectrumStatus)
            {
                case 1: // VALID TRIGGER
                    return SpectrometerStatus.WaitingForTrigger;
                case 2: // SPECTRUM IN PROGRESS
                    return SpectrometerStatus.TakingSpectrum;
                case 0: // NO EXPOSURE
                    // A device that reports no exposure while this side still counts as busy means
                    // one of two things. With no spectrum in this poll, the exposure was cut off.
                    // With spectra but an unfinished average, only part of the averaging set
                    // arrived.
                    if (Status > SpectrometerStatus.Idle)
                    {
                        if (spectra == 0)
                            throw new InvalidOperationException("The exposure was interrupted.");
                        else if (threadNumExposures > 0)
                            throw new InvalidOperationException("The spectrometer only sent " + threadNumExposures + " of " + threadAveraging + " spectra.");
                    }
                    CanSleep = true;
                    return SpectrometerStatus.Idle;
                default:
                    throw new Exception("Device status " + spectrumStatus.ToString() + " unknown");
            }
        }

        #endregion

        #region Calibration

        /// <summary>
        /// Loads the user calibration of the device.
        /// </summary>
        public override void LoadUserCalibration()
        {
            LoadCalibration(true, true, true, true, true, CalibrUserStartPage);
        }

        /// <summary>
        /// Restores the factory (default) calibration of the device.
        /// </summary>
        /// <param name="restoreWavelengths">True to restore wavelength calibration from factory settings.</param>
        /// <param name="restoreNonlinearity">True to restore nonlinearity correction from factory settings.</param>
        /// <param name="restoreDarkSpectra">True to restore stored dark spectra (offset correction) from factory settings.</param>
        /// <param name="restoreSpectralSensitivity">True to restore spectral sensitivity calibration from factory settings.</param>
        public override void RestoreFactoryCalibration(bool restoreWavelengths, bool restoreNonlinearity,
            bool restoreDarkSpectra, bool restoreSpectralSensitivity)
        {
            if (!canRestoreFactoryCalibration)
                throw new InvalidOperationException("No factory calibration available.");

            LoadCalibration(restoreWavelengths, restoreNonlinearity, restoreDarkSpectra, restoreSpectralSensitivity, false, CalibrFactoryStartPage);

            if (calibrationLoadError != "")
                throw new InvalidOperationException("Cannot restore factory calibration: " + calibrationLoadError);
        }

        private void LoadCalibration(bool wavelengths, bool nonlinearity, bool dark, bool sensitivity, bool userdata, int StartPage)
        {
            if (Status != SpectrometerStatus.Idle)
                throw new InvalidOperationException("Spectrometer is not idle.");

            byte[] bytedata = null;
            
            bytedata = ReadCalibrPages(StartPage);

            DeserializeCalibrationData(bytedata, wavelengths, nonlinearity, dark, sensitivity, userdata);
        }

        /// <summary>
        /// Page layout in device memory: 1024 bytes per page. The last byte is the checksum (1 +
        /// sum of the first 1023 bytes) mod 256. Page 0 begins with the total data length as a
        /// 4-byte little-endian int, so page 0 carries 1019 data bytes and each later page 1023.
        /// </summary>
        private byte[] ReadCalibrPages(int StartPage)
        {
            // byteIndex starts at the page end and bytesLeft at 1, so the first loop pass always
            // reads page 0. That pass then replaces bytesLeft with the stored length.
            int byteIndex = CalibrPageSizeMinusOne;
            byte[] data = null;
            int page = 0;
            int bytesLeft = 1;
            byte[] pageData = new byte[CalibrPageSize];

            for (int dataByteIndex = 0; dataByteIndex < bytesLeft; dataByteIndex++)
            {
                if (byteIndex == CalibrPageSizeMinusOne)
                {
                    ReadData("CDR", StartPage + page, pageData);

                    uint checksum = pageData[CalibrPageSizeMinusOne];
                    uint checksum2 = 1;
                    for (int i = 0; i < CalibrPageSizeMinusOne; i++)
                        checksum2 += pageData[i];
                    // A checksum mismatch on any page makes the whole read return null. Open uses
                    // this to decide whether a factory calibration exists.
                    if (checksum2 % 256 != checksum) // invalid page, maybe no calibration stored
                        return null;

                    if (page == 0)
                    {
                        bytesLeft = BitConverter.ToInt32(pageData, 0);
                        data = new byte[bytesLeft];
                        byteIndex = 4; // skip size info in spectrometer flash
                    }
                    else
                        byteIndex = 0;

                    page++;
                }

                data[dataByteIndex] = pageData[byteIndex++];
            }

            return data;
        }

        /// <summary>
        /// Saves the current calibration to to user calibration page of the device.
        /// </summary>
        public override void SaveUserCalibration()
        {
            SaveCalibration(CalibrUserStartPage);
        }

        /// <summary>
        /// Saves the current calibration to the factory calibration page of the device.
        /// </summary>
        public void SaveFactoryCalibration()
        {
            SaveCalibration(CalibrFactoryStartPage);
            canRestoreFactoryCalibration = true;
        }

        private void SaveCalibration(int StartPage)
        {
            if (Status != SpectrometerStatus.Idle)
                throw new InvalidOperationException("Spectrometer is not idle");

            byte[] bytedata;

            // sensitivity calibration flag not used in first generation hardware,
            // SerializeCalibrationData will throw an exception when trying to save it.
            if ((model == 8201) || (model == 8202))
                bytedata = SerializeCalibrationData(256); // no save of sensitivity flag
            else
                bytedata = SerializeCalibrationData(516);

            WriteCalibrPages(bytedata, StartPage);
        }

        /// <summary>
        /// Pages are filled in the same layout ReadCalibrPages expects. For example, 2000 bytes go
        /// 1019 to page 0 and 981 to page 1; the rest of page 1 is zero-filled and the checksum
        /// goes in byte 1023.
        /// </summary>
        private void WriteCalibrPages(byte[] bytedata, int StartPage)
        {
            // 63 pages keep factory data (pages 0..62) below the user area starting at page 64, so
            // the two areas never overlap. The first page also holds the 4-byte length.
            if (bytedata.Length + 4 > (CalibrMaxPages * (CalibrPageSize - 1)))
                throw new DeviceMemoryFullException("Calibration data is too large for device memory.");

            // split calibration data into 1023-byte blocks with checksum in byte (CalibrPageSize - 1)
            byte[] data = new byte[CalibrPageSize];
            int page = 0;
            byte[] size = BitConverter.GetBytes(bytedata.Length);
            Buffer.BlockCopy(size, 0, data, 0, 4);
            int index = 4;  // first four bytes are number of bytes of calibration data

            for (int i = 0; i < bytedata.Length; i++)
            {
                // add data byte to spectrum data block
                data[index] = bytedata[i];
                index++;

                // if spectrum data block is full, write the block to device
                if (index == CalibrPageSizeMinusOne)
                {
                    WriteCalibrPage(page + StartPage, data);
                    page++;
                    // The memory-full check only fires if bytes remain after the last allowed page
                    // has been written. Data that ends exactly on the 63rd page still succeeds.
                    if ((page >= CalibrMaxPages) && (i < (bytedata.Length - 1)))
                        throw new DeviceMemoryFullException("Device memory full.");
                    index = 0;
                }
            }

            // last data block is partially filled -> fill it with 0x00 and write it to device
            if (index > 0)
            {
                for (; index < CalibrPageSizeMinusOne; index++)
                    data[index] = 0x00;
                WriteCalibrPage(page + StartPage, data);
            }
        }

        /// <summary>
        /// Writes the checksum into data[1023] in place, using the same formula ReadCalibrPages
        /// checks.
        /// </summary>
        private void WriteCalibrPage(int page, byte[] data)
        {
            uint checksum = 1;
            for (int i = 0; i < CalibrPageSizeMinusOne; i++)
                checksum += data[i];
            data[CalibrPageSizeMinusOne] = (byte)checksum;
            WriteData("CDW", page, data);
        }

        #endregion

        #region IO port
        SpectrometerIOConfiguration[] pinConfig = new SpectrometerIOConfiguration[4];

        private void InitializePort()
        {
            // PC packs one configuration byte per pin, with pin 0 in the lowest byte.
            int data = ReadInteger("PC");
            for (int i = 0; i < 4; i++)
            {
                pinConfig[i] = (SpectrometerIOConfiguration)(data % 256);
                data /= 256;
            }

            // The GC value packs the trigger settings. Bit 0 is the rising edge. The low byte with
            // bit 0 cleared is the mode: 2 free-running trigger start, 6 hardware triggered,
            // anything else free-running trigger end. Bits 8-15 hold the trigger pin.
            data = ReadInteger("GC");
            triggerPin = (data / 256) % 256;
            externalTriggerRisingEdge = ((data & 1) == 1);
            // Masking with 0xFE drops both the edge bit and the pin byte, leaving only the mode
            // for the comparison below.
            data &= 0xFE;
            if (data == 2)
                triggerOption = SpectrometerTriggerOptions.FreeRunningTriggerStart;
            else if (data == 6)
                triggerOption = SpectrometerTriggerOptions.HardwareTriggered;
            else
                triggerOption = SpectrometerTriggerOptions.FreeRunningTriggerEnd; // standard exposure, end on start of next exposure

            useTrigger = (ReadInteger("G") != 0);

            triggerOptionAvailable[1] = true;
            triggerOptionAvailable[2] = true;
        }

        /// <summary>
        /// Sets the configuration of an I/O pin.
        /// </summary>
        /// <param name="pin">Index of the pin. The valid indices are 0..3.</param>
        /// <param name="config">The new operation mode/configuration of the pin to be set.</param>
        /// <returns>true if the new configuration was applied, false if it was rejected.</returns>
        public override bool SetIOPinConfiguration(int pin, SpectrometerIOConfiguration config)
        {
            // The firmware check comes before the range check. An unsupported mode on old firmware
            // returns false without validating the pin.
            if ((config == SpectrometerIOConfiguration.OutputPulsedDuringExposure) &&
                (versioncode < MinFirmwarePulsedDuringExp))
                return false;

            if ((pin < 0) || (pin > 3))
                throw new ArgumentOutOfRangeException("Pin number out of range.");

            pinConfig[pin] = config;
            // Rebuilds the full PC word from the cached configuration, so every call rewrites all
            // four pins. The cache must match the device, which InitializePort ensures at Open.
            int data = (int)pinConfig[0] + 256 * (int)pinConfig[1] + 65536 * (int)pinConfig[2] + 16777216 * (int)pinConfig[3];
            WriteInteger("PC", data);
            return true;
        }

        /// <summary>
        /// Gets the current configuration of an I/O pin.
        /// </summary>
        /// <param name="pin">Index of the pin. The valid indices are 0..3.</param>
        /// <returns>Operation mode/configuration of the pin.</returns>
        public override SpectrometerIOConfiguration GetIOPinConfiguration(int pin)
        {
            if ((pin < 0) || (pin > 3))
                throw new ArgumentOutOfRangeException("Pin number out of range.");

            return pinConfig[pin];
        }

        /// <summary>
        /// Gets the state of the I/O pins as a bit mask. When a pin is configured as an input, 
        /// its state may be 0 for low voltage level or 1 for high voltage level. 
        /// When a pin is configured to control a peripheral directly (input or output) its state may be 0 or 1.
        /// When a pin is configured as an output, the state may be 0 for low voltage or 1 for high voltage,
        /// but other bits may be 2 (pulse before spectrum acquisition), 4 (pulse during spectrum acquisition) 
        /// or 8 (pulse after spectrum acquisition).
        /// </summary>
        public override int IOPins
        {
            get { return ReadInteger("P"); }
        }

        int triggerPin;

        /// <summary>
        /// Gets and sets the index of the I/O pin to be used to trigger the device, if external trigger mode is used.
        /// The pin must be configured as 'Input' via the IOPinConfiguration property. 
        /// The index value is 0 for pin 1 ... 3 for pin 4.
        /// If the pin specified here is not configured as 'Input', triggering will not have any effect.
        /// </summary>
        public override int ExternalTriggerSource
        {
            get { return triggerPin; }
            set
            {
                if ((value < 0) || (value > 3))
                    throw new ArgumentException("Pin number out of range.");
                // The trigger setters store the new value and then send all three settings
                // together, because GC carries pin, mode and edge in one word.
                triggerPin = value;
                SendTriggerMode();
            }
        }

        SpectrometerTriggerOptions triggerOption;

        /// <summary>
        /// Gets or sets a value determining how external triggering is handled.
        /// 'Edge' triggering means that on a rising edge of the trigger signal, a single spectrum will be acquired.
        /// 'Level' triggerung means that spectra will be taken as long as the trigger pin is in the specified state.
        /// If the spectrometer doesn't support this property, the value will always be 'Edge'.
        /// </summary>
        public override SpectrometerTriggerOptions TriggerOption
        {
            get { return triggerOption; }
            set
            {
                triggerOption = value;
                SendTriggerMode();
            }
        }

        /// <summary>
        /// Gets and sets a value determining whether triggering is done at the rising edge (true) or the falling edge (false)
        /// of the signal at the pin. If the spectrometer doesn't support this property, the value will always be 'true'.
        /// </summary>
        public override bool ExternalTriggerRisingEdge
        {
            get { return externalTriggerRisingEdge; }
            set
            {
                externalTriggerRisingEdge = value;
                SendTriggerMode();
            }
        }

        /// <summary>
        /// Converts trigger settings to valid device command.
        /// </summary>
        void SendTriggerMode()
        {
            int gc;

            if (triggerOption == SpectrometerTriggerOptions.FreeRunningTriggerStart)
                gc = 2;
            else if (triggerOption == SpectrometerTriggerOptions.HardwareTriggered)
                gc = 6;
            else 
                gc = 0;

            if (externalTriggerRisingEdge)
                gc += 1;

            // Mirrors the decoding in InitializePort. For example, HardwareTriggered, rising edge,
            // pin 2 gives 6 + 1 + 512 = 519.
            gc += 256 * triggerPin;

            WriteInteger("GC", gc);
        }

        /// <summary>
        /// Gets or sets a value determining whether the spectrometer supports triggering at all, and if so,
        /// whether triggering is enabled (true) or not (false). 
        /// </summary>
        public override bool UseExternalTrigger
        {
            get { return useTrigger; }
            set
            {
                if (value == useTrigger)
                    return;

                // The device is written before the field, so a failed write leaves useTrigger
                // unchanged.
                WriteInteger("G", value ? 1 : 0);
                useTrigger = value;
            }
        }

        /// <summary>
        /// Checks if external triggering is supportet by the device.
        /// </summary>
        public override bool CanUseExternalTrigger
        {
            get { return true; }
        }

        #endregion

        #region AUX interface

        /// <summary>
        /// Gets information about the auxiliary interface.
        /// </summary>
        public override AuxInterfaces AuxInterfaceType
        {
            get { return AuxInterfaces.I2CLowLevel; }
        }

        /// <summary>
        /// Gets a usable interface object, if available. Otherwise, returns null.
        /// </summary>
        public override CommunicationInterface AuxInterface
        {
            get { return auxInterface; }
        }

        /// <summary>
        /// Gets or sets the number of data pulses sent per second to the peripheral via aux interface.
        /// </summary>
        public int AuxInterfaceClockFrequency
        {
            get { return auxInterface.ClockFrequency; }
            set { auxInterface.ClockFrequency = value; }
        }

        /// <summary>
        /// Searches connected peripherals.
        /// </summary>
        /// <param name="i2cSlaveAddress">The address of the peripheral.</param>
        /// <returns>true if the peripheral was found, false otherwise.</returns>
        public bool AuxInterfaceSearch(uint i2cSlaveAddress)
        {
            return auxInterface.Search(i2cSlaveAddress);
        }

        #endregion

        #region physical interface implementation

        /// <summary>
        /// Send a command to the device and check if the result was ok.
        /// </summary>
        /// <param name="Command">The complete command sequence including parameter(s), if any, 
        /// but not including the terminator character to stop sending.</param>
        public virtual void WriteCommand(string Command)
        {
            // Every command holds the ftdi lock for both the write and the reply read. Otherwise
            // the acquisition thread and callers could interleave lines and take each other's
            // replies.
            lock (ftdi)
            {
                if (!isOpen)
                    throw new InvalidOperationException("Device connection is closed.");
                ftdi.WriteLine(Command);
                ReadResult(Command);
            }
        }

        /// <summary>
        /// Execute the command with a parameter value.
        /// </summary>
        /// <param name="Command">The command.</param>
        /// <param name="Parameter">The parameter.</param>
        public virtual void WriteInteger(string Command, int Parameter)
        {
            if (!isOpen)
                throw new InvalidOperationException("Device connection is closed.");
            lock (ftdi)
            {
                string cmd = Command + "=" + Parameter.ToString(NumberFormatInfo.InvariantInfo);
                ftdi.WriteLine(cmd);
                ReadResult(cmd);
            }
        }

        /// <summary>
        /// Queries the device for a returned number (signed decimal).
        /// </summary>
        /// <param name="Command">The command to send.</param>
        public int ReadInteger(string Command)
        {
            string reply = ReadString(Command);
            int retValue;
            // A reply that is not an integer becomes a DeviceCommunicationException rather than a
            // format error.
            if (int.TryParse(reply, out retValue))
                return retValue;

            throw new DeviceCommunicationException("Device reply is not a number: '" + reply + "'");
        }

        byte[] readDataBuffer = new byte[4101];

        /// <summary>
        /// Queries the device for a returned string.
        /// </summary>
        /// <param name="Command">The command to send.</param>
        protected virtual string ReadString(string Command)
        {
            if (!isOpen)
                throw new InvalidOperationException("Device connection is closed.");

            lock (ftdi)
            {
                string cmd = Command + '?';
                ftdi.WriteLine(cmd);
                string reply = ReadResult(cmd);
                return reply;
            }
        }

        /// <summary>
        /// Sends an array of data bytes with a command, typically for configuration changes.
        /// </summary>
        /// <param name="Command">The command to be extended by data.</param>
        /// <param name="Parameter">Data block number.</param>
        /// <param name="Data">The array of data bytes to be sent.</param>
        protected virtual void WriteData(string Command, int Parameter, byte[] Data)
        {
            if (!isOpen)
                throw new InvalidOperationException("Device connection is closed.");

            lock (ftdi)
            {
                string cmd = Command + "=" + Parameter.ToString(NumberFormatInfo.InvariantInfo);
                // The device acknowledges twice: once for the command line, then once after the
                // binary block.
                ftdi.WriteLine(cmd);
                ReadResult(cmd);
                ftdi.Write(Data, Data.Length);
                ReadResult(cmd);
            }
        }

        /// <summary>
        /// Queries the device for an array of data bytes.
        /// </summary>
        /// <param name="Command">The command to specify requested the data.</param>
        /// <param name="Parameter">The parameter to add to the command.</param>
        /// <param name="Data">An array of length of the expected result data. The 
        /// data from device will be stored in the array when this method returns.</param>
        protected virtual void ReadData(string Command, int Parameter, byte[] Data)
        {
            if (!isOpen)
                throw new InvalidOperationException("Device connection is closed.");

            lock (ftdi)
            {
                string cmd = Command + "=" + Parameter.ToString(NumberFormatInfo.InvariantInfo);
                ftdi.WriteLine(cmd);

                // The reply frame is a status character '0', a space, exactly Data.Length payload
                // bytes, then CR LF. For example, a 1024-byte calibration page reads 1028 bytes.
                // readDataBuffer only ever grows, and is shared under the ftdi lock.
                int numbytes = Data.Length + 4;
                if (readDataBuffer.Length < numbytes)
                    readDataBuffer = new byte[numbytes];
                ftdi.Read(readDataBuffer, numbytes);

                if (readDataBuffer[0] != 0x30) // 0 = OK
                    throw new InvalidOperationException("Error " + (char)readDataBuffer[0] + " when sending command '" + cmd + "'");
                if (readDataBuffer[1] != ' ')
                    throw new DeviceCommunicationException("No space before data in reply from device");
                if (readDataBuffer[numbytes - 2] != '\r')
                    throw new DeviceCommunicationException("No CR after data");
                if (readDataBuffer[numbytes - 1] != '\n')
                    throw new DeviceCommunicationException("No LF after data");

                Array.Copy(readDataBuffer, 2, Data, 0, Data.Length);
            }
        }

        /// <summary>
        /// Queries the device for an array of data bytes.
        /// </summary>
        /// <param name="Command">The command to specify requested the data.</param>
		/// <param name="Data">An array of length of the expected result data. The 
		/// data from device will be stored in the array when this method returns.</param>
		protected virtual void ReadData(string Command, byte[] Data)
        {
            if (!isOpen)
                throw new InvalidOperationException("Device connection is closed.");

            lock (ftdi)
            {
                string cmd = Command + '?';
                ftdi.WriteLine(cmd);

                // Same frame as the overload above: '0', space, payload, CR LF.
                int numbytes = Data.Length + 4;
                if (readDataBuffer.Length < numbytes)
                    readDataBuffer = new byte[numbytes];
                ftdi.Read(readDataBuffer, numbytes);

                if (readDataBuffer[0] != 0x30) // 0 = OK
                    throw new InvalidOperationException("Error " + (char)readDataBuffer[0] + " when sending command '" + cmd + "'");
                if (readDataBuffer[1] != ' ')
                    throw new DeviceCommunicationException("No space before data in reply from device");
                if (readDataBuffer[numbytes - 2] != '\r')
                    throw new DeviceCommunicationException("No CR after data");
                if (readDataBuffer[numbytes - 1] != '\n')
                    throw new DeviceCommunicationException("No LF after data");

                Array.Copy(readDataBuffer, 2, Data, 0, Data.Length);
            }
        }

		/// <summary>
		/// Reads one line and evaluates error code / discards space character before the result string.
		/// </summary>
		/// <param name="cmd">The command to display in error messages if any occur.</param>
		/// <returns>The result string without any prefix.</returns>
		protected virtual string ReadResult(string cmd)
        {
            // example: "0 specdata\r\n"

            string reply = ftdi.ReadLine();

            // Reply forms: "0" and "0 " both give an empty string, "0 abc" gives "abc". Any other
            // first character is a device error code and is raised with the command text.
            if (reply == "")
                throw new DeviceCommunicationException("Empty reply from device");
            char firstChar = reply[0];
            if (firstChar != 0x30) // 0 = OK
                throw new InvalidOperationException("Error " + firstChar + " when sending command '" + cmd + "'");

            if (reply.Length == 1)
                return "";

            if (reply[1] != ' ')
                throw new DeviceCommunicationException("No space before data in reply from device");

            if (reply.Length == 2)
                return "";
            return reply.Substring(2);
        }

        #region AUX interface

        /// <summary>
        /// Shares the spectrometer's FtdiWinUsbInterface object and locks on it. I2C traffic and
        /// spectrometer commands therefore never interleave on the link.
        /// </summary>
        private class auxInterfaceClass : CommunicationInterface
        {
            FtdiWinUsbInterface ftdi;
            uint maxWriteBufferLength = 272, maxReadBufferLength = 272;
            string auxInterfaceReply = "";
            int clockFrequency = 100;

            public auxInterfaceClass(FtdiWinUsbInterface Ftdi)
            {
                ftdi = Ftdi;
            }

            public override bool IsOpen
            {
                get { return ftdi.IsOpen; }
            }

            /// <summary>
            /// Opening, closing and purging belong to the spectrometer connection; this wrapper
            /// only passes commands through it.
            /// </summary>
            public override void Open()
            {
                throw new NotSupportedException();
            }

            public override void Close()
            {
                throw new NotSupportedException();
            }

            public override void Purge()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Reads maxLength bytes from the peripheral. After the call, the buffer will contain the data that was read.
            /// </summary>
            /// <param name="buffer">The buffer to read data into.</param>
            /// <param name="maxLength">Maximum number of bytes to read.</param>
            /// <returns>Length of the buffer</returns>
            public override int Read(byte[] buffer, int maxLength)
            {
                if (!ftdi.IsOpen)
                    throw new InvalidOperationException("Interface is closed.");

                lock (ftdi)
                {
                    if (maxLength > maxReadBufferLength)
                        throw new ArgumentException("Maximum number is limited to " + maxReadBufferLength.ToString() + " bytes");

                    // The 7-bit address is shifted left with the read bit set. For example,
                    // address 0x48 reading 2 bytes sends "IT=s9102p". The reply is hex, two
                    // characters per byte.
                    uint deviceAddressWithReadbitInBinary = ((DeviceAddress << 1) + 1);
                    string cmdString = "IT=s" + deviceAddressWithReadbitInBinary.ToString("X2") + maxLength.ToString("X2") + "p";
                    ftdi.WriteLine(cmdString);
                    auxInterfaceReply = this.ReadResult(cmdString);

                    for (int i = 0; i < auxInterfaceReply.Length; i += 2)
                    {
                        buffer[i / 2] = Convert.ToByte(auxInterfaceReply.Substring(i, 2), 16);
                    }

                    return buffer.Length;
                }
            }

            /// <summary>
            /// Writes length bytes into the peripheral, beginning with the first byte in the buffer.
            /// </summary>
            /// <param name="buffer">Data array to be sent.</param>
            /// <param name="length">Number of bytes of the data array to be sent.</param>
            public override void Write(byte[] buffer, int length)
            {
                if (!ftdi.IsOpen)
                    throw new InvalidOperationException("Interface is closed.");

                lock (ftdi)
                {
                    if (length > maxWriteBufferLength)
                        throw new ArgumentException("Maximum number is limited to " + maxWriteBufferLength.ToString() + "bytes");

                    // The write bit is 0. The length is clamped to the buffer size and the bytes
                    // are sent as hex with no separators. For example, address 0x48 with bytes 01
                    // A0 sends "IT=s9001A0p".
                    uint deviceAddressWithWritebitInBinary = (DeviceAddress << 1);
                    string message = BitConverter.ToString(buffer, 0, Math.Max(0, Math.Min(length, buffer.Length))).Replace("-", String.Empty);
                    string cmdString = "IT=s" + deviceAddressWithWritebitInBinary.ToString("X2") + message + "p";
                    ftdi.WriteLine(cmdString);
                    ReadResult(cmdString);
                }
            }

            /// <summary>
            /// Searches connected peripherals.
            /// </summary>
            /// <param name="slaveaddress">The address of the peripheral.</param>
            /// <returns>true if the peripheral was found, false otherwise.</returns>
            public bool Search(UInt32 slaveaddress)
            {
                if (!ftdi.IsOpen)
                    throw new InvalidOperationException("Interface is closed.");

                lock (ftdi)
                {
                    slaveaddress <<= 1;
                    // The address is shifted left and sent as unpadded hex. The raw reply is read
                    // instead of ReadResult, so a device error code gives false instead of an
                    // exception.
                    string cmdString = "IS=" + slaveaddress.ToString("X");
                    ftdi.WriteLine(cmdString);
                    auxInterfaceReply = ftdi.ReadLine();
                }

                if (auxInterfaceReply[0] == '0')
                    return true;
                else if (auxInterfaceReply[0] == 'E')
                    return false;
                else
                    return false;

            }

            /// <summary>
            /// Gets or sets the number of data pulses sent per second to the peripheral.
            /// </summary>
            public int ClockFrequency
            {
                get
                {
                    return clockFrequency;
                }
                set
                {
                    // The field changes only after the device has acknowledged the new frequency.
                    lock (ftdi)
                    {
                        string cmdString = "IM=" + value;
                        ftdi.WriteLine(cmdString);
                        this.ReadResult(cmdString);
                        clockFrequency = value;
                    }
                }
            }

            /// <summary>
            /// Reads one line and evaluates error code / discards space character before the result string.
            /// </summary>
            /// <param name="cmd">The command to display in error messages if any occur.</param>
            /// <returns>The result string without any prefix.</returns>
            private string ReadResult(string cmd)
            {
                // example: "0 specdata\r\n"

                string reply = ftdi.ReadLine();

                if (reply == "")
                    throw new DeviceCommunicationException("Empty reply from device");
                char firstChar = reply[0];
                if (firstChar != 0x30) // 0 = OK
                    throw new InvalidOperationException("Error " + firstChar + " when sending command '" + cmd + "'");

                if (reply.Length == 1)
                    return "";

                if (reply[1] != ' ')
                    throw new DeviceCommunicationException("No space before data in reply from device");

                if (reply.Length == 2)
                    return "";
                return reply.Substring(2);
            }
        }
        #endregion

        #endregion

    }
}
