using System;
using System.Collections.Generic;
using System.Threading;

namespace MelnoDex {
    /// <summary>
    /// Simulates an imaginary spectrometer. Used for testing purposes.
    /// </summary>
    /// <remarks>
    /// <para>Upon opening, the simulated spectrometer has a serial number of <c>0</c> and
    /// an exposure time range of 1 µs to 60 seconds. It has 2500 real pixels and
    /// reads 2548 data values in total.
    /// The simulated spectra have a typical shape also covered by real spectrometers.</para>
    /// </remarks>
    public class SimulatedSpectrometer : ThreadedCalibratedSpectrometer {
        const int maxCcdValue = 50000;
        Random rnd = new Random();
        float exposureTime;
        SpectrometerIOConfiguration[] pinConfig = new SpectrometerIOConfiguration[4];

        /// <summary>
        /// Searches for devices.
        /// </summary>
        public static SimulatedSpectrometer[] SearchDevices() {
            List<SimulatedSpectrometer> ret = new List<SimulatedSpectrometer>();
            // Always returns exactly one new device.
            ret.Add(new SimulatedSpectrometer());
            return ret.ToArray();
        }

        /// <summary>
        /// Constructs a new <see cref="SimulatedSpectrometer"/> class.
        /// </summary>
        public SimulatedSpectrometer() {
            manufacturer = "none";
            modelName = "Simulated spectrometer";
            minExposureTime = 0.000001f;
            maxExposureTime = 60f;
            maxAveraging = 10000;
            numIOPins = 4;
            serialNo = "0";
            firstRealPixel = 32;
            firstDarkPixel = 18;
            numDarkPixels = 11;

        }

        /// <summary>
        /// Determines whether two devices are identical.
        /// </summary>
        /// <param name="OtherDevice">Device to compare to.</param>
        public override bool IsSameDeviceAs(MelnoDex.Device OtherDevice) {
            // Every simulated instance counts as the same device.
            if (!(OtherDevice is SimulatedSpectrometer)) return false;
            return true;
        }

        /// <summary>
        /// Opens device connection and initializes variables. Immediately
        /// starts exposure thread.
        /// </summary>
        public override void Open() {
            // Reopening stops a running exposure thread first. On a closed or never opened device
            // this does nothing.
            Close();

            pixelCount = 4096;

            // Initialize device
            exposureTime = 0.1f;
            averaging = 1;
            isOpen = true;

            // Initialize constants
            numRealPixels = 2500;
            // 2500 real pixels plus 48 further values gives 2548.
            numDataValues = numRealPixels + 48; //2548;

            availableProcessingSteps = SpectrometerProcessing.AdjustOffset |
                                       SpectrometerProcessing.CorrectNonlinearity |
                                       SpectrometerProcessing.SubtractDark |
                                       SpectrometerProcessing.RemoveTemporaryBadPixels |
                                       SpectrometerProcessing.NormalizeExposureTime |
                                       SpectrometerProcessing.SensitivityCalibration |
                                       SpectrometerProcessing.SensitivitySmoothing;

            defaultProcessingSteps = SpectrometerProcessing.AdjustOffset |
                                       SpectrometerProcessing.SubtractDark |
                                       SpectrometerProcessing.NormalizeExposureTime | 
                                       SpectrometerProcessing.SensitivitySmoothing;

            processingSteps = SpectrometerProcessing.AdjustOffset |
                                       SpectrometerProcessing.SubtractDark |
                                       SpectrometerProcessing.NormalizeExposureTime;

            ProcessingSteps = processingSteps;

            // Two bytes per data value.
            threadReadBuffer = new byte[numDataValues*2];
            averaging = 1;
            exposureTime = 0.1f;

            InitializePort();
            threadReadBuffer = new byte[numDataValues*2];
            threadNumValues = numDataValues;

            // isOpen and threadNumValues must be set before the thread starts. StartExposure
            // checks isOpen, and each exposure sizes its buffer from threadNumValues.
            base.Open();

            LoadUserCalibration();
            // Any calibration load error is replaced by fixed wavelength coefficients and then
            // cleared.
            if (calibrationLoadError != "") {
                // generate artificial wavelength, in case no calibration file is present
                wavelengthCoefficients = new double[] {300, 0.15, 0, 0 };
                calibrationTemperatureWavelengths = 25;
                calibrationLoadError = "";
            }

            canRestoreFactoryCalibration = false;

            // Calculate sensitivity smoothing parameters if not yet done.
            // Intensity calibration will be calculated when needed using
            // CalibrateIntensityInCounts or via CalculateIntensityCalibration
            // when saving calibration data.
            if (CanUseSensitivityCalibration) CalculateSensitivitySmoothing();
        }

        /// <summary>
        /// Closes device connection.
        /// </summary>
        public override void Close() {
            SetStatus(SpectrometerStatus.Closed);
            if (!isOpen) return;
            isOpen = false;
        }

        /// <summary>
        /// Checks whether a USB device has been disconnected and automatically
        /// closes the device if so.
        /// </summary>
        /// <returns><see langword="true"/> if device was removed.</returns>
        /// <remarks>The simulated spectrometer will never return <see langword="true"/>.</remarks>
        public override bool CheckDeviceRemoved() {
            return false;
        }

        /// <summary>
        /// Detailed device ID.
        /// </summary>
        public override string DetailedDeviceName {
            get { return modelName; }
        }

        /// <summary>
        /// Hardware version.
        /// </summary>
        public override string HardwareVersion {
            get { return "1.0.0"; }
        }

        /// <summary>
        /// Software version.
        /// </summary>
        public override string SoftwareVersion {
            get { return "1.0.0"; }
        }

        /// <summary>
        /// Device ID.
        /// </summary>
        public override string ModelID {
            get { return "ID0000"; }
        }

        /// <summary>
        /// Gets a value indicating whether the spectrometer can read temperature from hardware.
        /// </summary>
        /// <value>This value is <see langword="true"/> for all known spectrometers.</value>
        /// <remarks>For devices that do not have this feature, the temperature of
        /// <see cref="SpectrumData"/> will always be NaN.</remarks>
        public override bool CanReadTemperature {
            get { return true; }
        }

        /// <summary>
        /// Temperature in degree °C.
        /// </summary>
        public override float Temperature {
            get {
                // Gives values from 25.1 to 25.8 °C in steps of 0.1, since Next(8) returns 0 to 7.
                return 25.1f + rnd.Next(8)*0.1f;
            }
        }

        /// <summary>
        /// Checks whether device temperature is consistent with temperature stored with current
        /// calibration data.
        /// </summary>
        /// <param name="wavelengths">Is <see langword="true"/> in case wavelength calibration didn't change
        /// a lot compared to the acquired calibration data.</param>
        /// <param name="nonlinearity">Is <see langword="true"/> in case the nonlinearity calibration didn't change
        /// a lot compared to the acquired calibration data.</param>
        /// <param name="darkSpectra">Is <see langword="true"/> in case the dark spectrum calibration didn't change
        /// a lot compared to the acquired calibration data.</param>
        /// <param name="sensitivity">Is <see langword="true"/> in case the sensitivity calibration didn't change
        /// a lot compared to the acquired calibration data.</param>
        /// <returns><see langword="true"/> in no temperature is stored with the current calibration data.</returns>
        public override bool CheckTemperature(out bool wavelengths, out bool nonlinearity, out bool darkSpectra, out bool sensitivity) {
            float temperature = Temperature;
            // NaN means no temperature is stored with that calibration, which counts as
            // consistent. Dark spectra allow an 8 °C deviation, the others 20 °C.
            wavelengths = float.IsNaN(calibrationTemperatureWavelengths) ||
                          Math.Abs(temperature - calibrationTemperatureWavelengths) < 20f;
            nonlinearity = float.IsNaN(calibrationTemperatureNonlinearity) ||
                          Math.Abs(temperature - calibrationTemperatureNonlinearity) < 20f;
            darkSpectra = float.IsNaN(calibrationTemperatureDarkSpectra) ||
                          Math.Abs(temperature - calibrationTemperatureDarkSpectra) < 8f;
            sensitivity = float.IsNaN(calibrationTemperatureSensitivity) ||
                          Math.Abs(temperature - calibrationTemperatureSensitivity) < 20f;
            return (wavelengths && nonlinearity && darkSpectra && sensitivity);
        }

        /// <summary>
        /// Exposure time in seconds.
        /// </summary>
        public override float ExposureTime {
            get { return exposureTime; }
            set {
                // Both limits are inclusive, so 1 µs and 60 s are accepted.
                if (value > maxExposureTime)
                    throw new ArgumentOutOfRangeException("New exposure time is too large");
                if (value < minExposureTime) throw new ArgumentOutOfRangeException("New exposure time is too small");
                exposureTime = value;
                OnExposureTimeChanged();
            }
        }


        byte[] threadReadBuffer;
        int threadNumValues;

        protected override void threadStartExposure(bool UseTrigger) {
            // A new array is needed for each exposure. The finished buffer is handed to the queued
            // SpectrumData without copying, so reusing it would overwrite spectra not yet read.
            threadSpecBuffer = new float[threadNumValues];
            threadNumExposures = 0;

            threadAveraging = averaging;
            threadExposureTime = exposureTime;

            threadMaxLevel = 0;
            // 65536 is above every clamped value, so the first sample sets the minimum.
            threadMinLevel = 65536;

            // This runs on the exposure thread, so pending status requests wait these 20 ms.
            Thread.Sleep(20); // wait until new spectrum has been acquired
        }

        protected override void threadCancelExposure() {
        }

        int threadMaxLevel, threadMinLevel;

        int threadNumExposures;

        protected override SpectrometerStatus threadReadStatusAndData(out bool NewSpectrumAvailable,
                                                                      out bool CanSleep) {
            NewSpectrumAvailable = false;
            CanSleep = false;

            if (Status == SpectrometerStatus.Idle) {
                // This lets the base loop block on its idle event instead of polling.
                CanSleep = true;
                return SpectrometerStatus.Idle; // nothing to do...
            } 
            
            switch (3) {
                    case 2: // Taking spectrum
                        return SpectrometerStatus.TakingSpectrum;
                    case 3: // return results
                        const float linearityLoss = 2.5e-5f;
                        // The body runs at least once, so an averaging value below 1 still yields
                        // one exposure.
                        do {

                            for (int i = 0; i < threadNumValues; i++) {
                                double xx;
                                // NextDouble can return 0, whose logarithm is negative infinity,
                                // so a 0 is redrawn.
                                do {
                                    xx = rnd.NextDouble();
                                } while (xx == 0);
                                // Box–Muller transform: xx is the radius and yy a uniform angle,
                                // so xx·sin(yy) and xx·cos(yy) are two independent standard normal
                                // values.
                                xx = Math.Sqrt(-2 * Math.Log(xx));
                                double yy = 2 * Math.PI * rnd.NextDouble();
                                double v = 10000;
                                // Baseline of 10000 plus three Gaussian peaks at pixels 2500, 500
                                // and 1200, scaled by exposure time. Larger divisors give wider
                                // peaks.
                                v += Math.Exp(-((i - 2500f) * (i - 2500f)) / 500f) * 10000 * exposureTime;
                                v += Math.Exp(-((i - 500f) * (i - 500f)) / 4000f) * 20000 * exposureTime;
                                v += Math.Exp(-((i - 1200f) * (i - 1200f)) / 70000f) * 50000 * exposureTime;
                                // This is shot noise, with a standard deviation equal to the
                                // square root of the signal above the 10000 baseline. For example,
                                // 2500 counts above baseline get a standard deviation of 50. The
                                // peak terms are never negative because the exposure time is at
                                // least 1 µs, so the root is defined.
                                v += xx*Math.Sin(yy)*(float) Math.Sqrt(v-10000) ;
                                if (v > 45000) {
                                    if (v > 65000) {
                                        // At 65000 the quadratic loss is (65000 - 45000)² × 2.5e-5
                                        // = 4e8 × 2.5e-5 = 10000. Values above 65000 are therefore
                                        // held at 55000, the curve's value at that point. Between
                                        // 45000 and 65000 the loss grows gradually, e.g. 55000
                                        // becomes 52500.
                                        v = 65000f - 4e8f * linearityLoss; // see below for formula
                                    } else {
                                        v -= (v - 45000) * (v - 45000) * linearityLoss;
                                    }
                                }
                                // This bow term is zero at 10000 and 50000 and largest at 30000,
                                // where it adds 20000 × 20000 × 1e-6 = 400 counts.
                                v += (v - 10000) * (50000 - v) * 1e-6f;
                                // This cubic term has zeros at 10000, 30000 and 50000. At 20000 it
                                // gives 10000 × 30000 × (-10000) × 4e-11 = -120 counts.
                                v += (v - 10000) * (50000 - v) * (v - 30000) * 4e-11;
                                // Read noise with a standard deviation of 32 counts, taken from
                                // the second normal value.
                                v += xx * Math.Cos(yy) * 32;
                                int z;
                                // Clamped to the 16-bit range 0 to 65535.
                                if (v > 65535) z = 65535;
                                else if (v < 0) z = 0;
                                else z = (int) v;
                                // Exposures are summed into the buffer, and no division by the
                                // averaging count happens here.
                                threadSpecBuffer[i] += z;
                                if (v > threadMaxLevel) threadMaxLevel = z;
                                if (v < threadMinLevel) threadMinLevel = z;

                            }
                            threadNumExposures++;
                        } while (threadNumExposures < threadAveraging);

                        SpectrumData data = new SpectrumData();
                        data.Spectrum = threadSpecBuffer;
                        data.ExposureTime = threadExposureTime;
                        data.Averaging = threadAveraging;
                        data.SaturationValue = maxCcdValue;
                        // Example: a maximum of 30000 and a minimum of 9000 give 21000 / 41000 ≈
                        // 0.51.
                        data.LoadLevel = (threadMaxLevel-threadMinLevel)/(float)(maxCcdValue-threadMinLevel);
                        data.Temperature = 25.0f;
                        // The timestamp marks the start of acquisition: 0.1 s with 10 averages
                        // dates it 1 s back.
                        data.TimeStamp = DateTime.Now - TimeSpan.FromSeconds(data.ExposureTime*data.Averaging);
                        lock (spectraQueue) spectraQueue.Enqueue(data);
                        NewSpectrumAvailable = true;
                        CanSleep = true;
                        // Returning Idle after queuing lets the base loop start the next exposure
                        // while exposures remain.
                        return SpectrometerStatus.Idle;

                    default: // Error
                        return SpectrometerStatus.Error;
                }
        }

        private void InitializePort() {
            int h = 0;

            for (int i = 0; i < 4; i++) {
                // Each pin takes one byte of h, lowest byte first.
                pinConfig[i] = (SpectrometerIOConfiguration) (h%256);
                h /= 256;
            }
        }

        /// <summary>
        /// Sets input/output configuration of given pin.
        /// </summary>
        /// <param name="pin">Pin number beginning with 0.</param>
        /// <param name="config">Desired configuration value.</param>
        /// <returns><see langword="true"/> if pin could be configured.</returns>
        public override bool SetIOPinConfiguration(int pin, SpectrometerIOConfiguration config) {
            // Valid pins are 0 to 3, matching the four entries of pinConfig.
            if (pin < 0 || pin > 3) throw new ArgumentOutOfRangeException("Pin number out of range.");

            pinConfig[pin] = config;

            return true;
        }

        /// <summary>
        /// Gets input/output configuration of given pin.
        /// </summary>
        /// <param name="pin">Pin number beginning with 0.</param>
        /// <returns>Configuration value of pin.</returns>
        public override SpectrometerIOConfiguration GetIOPinConfiguration(int pin) {
            if (pin < 0 || pin > 3) throw new ArgumentOutOfRangeException("Pin number out of range.");
            return pinConfig[pin];
        }

        /// <summary>
        /// Number of available input/output pins.
        /// </summary>
        /// <remarks>This value is 0 in the base class.</remarks>
        public override int IOPins {
            get { return 0; }
        }

    }
}
