using System;

namespace MelnoDex
{
	/// <summary>
	/// Represents a light source with optional settable power and modulation (e.g. a laser or a LED).
	/// </summary>
	public abstract class LightSource : Device
	{
		protected float wavelength;

        public abstract bool Enabled { get; set; }

        public abstract LightSourceType Type { get; }

        public abstract LightSourceStatusFlags Status { get; } 

        /// <summary>
        /// Gets or sets the wavelength the device emits (in nm).
        /// </summary>
        /// <value>The wavelength.</value>
        public virtual float Wavelength
        {
            get { return wavelength; }
            set { throw new NotSupportedException(); }
        }

        public virtual TimeSpan TotalOperatingTime { get { return TimeSpan.Zero; } }

        public event EventHandler EnabledChanged;
        protected virtual void OnEnabledChanged()
        {
            if (EnabledChanged != null) { EnabledChanged(this, EventArgs.Empty); }
        }

    }

    /// <summary>
    /// Represents a light source with optional settable power and modulation (e.g. a laser or a LED).
    /// </summary>
    public abstract class AdjustableLightSource : LightSource
    {
        /// <summary>
        /// The array has one slot per ModulationModes value, indexed by the enum's integer value.
        /// This assumes the values run from zero without gaps.
        /// </summary>
        protected bool[] modulationModeAvailable = new bool[Enum.GetValues(typeof(ModulationModes)).Length];

        protected float maxOutputPower;
        protected LightIntensityUnits outputPowerUnit;

        protected float internalModulationMinWidth;

        public abstract float OutputPower { get; set; }

        /// <summary>
        /// Gets the maximum power the device can emit.
        /// </summary>
        /// <value>The maximum power</value>
        public virtual float MaxOutputPower { get { return maxOutputPower; } }

        /// <summary>
        /// Gets the units of the power measurement (e.g. mW).
        /// </summary>
        /// <value>The units of the power measurement</value>
        public virtual LightIntensityUnits OutputPowerUnit { get { return outputPowerUnit; } }

        /// <summary>
        /// Occurs whenever the output power has changed.
        /// </summary>
        public event EventHandler OutputPowerChanged;
        protected virtual void OnOutputPowerChanged()
        {
            if (OutputPowerChanged != null) { OutputPowerChanged(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Gets a value indicating whether the specified mode is available.
        /// </summary>
        public virtual bool ModulationModeAvailable(ModulationModes mode)
        {
            return modulationModeAvailable[(int)mode];
        }

        public abstract ModulationModes ModulationMode { get; set; }

        /// <summary>
        /// Gets or sets the internal modulation repetition time in ms. The frequency is 1/RepetitionTime.
        /// In ModulationProcessed mode the actual repetition time will deviate from this value if PulseWidth plus MinInternalModulationPauseWidth
        /// exceed the set RepetitionTime
        /// </summary>
        public virtual float InternalModulationRepetitionTime
        {
            get { return 0; }
            set { throw new ArgumentException("Internal modulation not available"); }
        }

        /// <summary>
        /// Gets or sets the internal modulation pulse width in milliseconds.
        /// </summary>
        public virtual float InternalModulationPulseWidth
        {
            get { return 0; }
            set { throw new ArgumentException("Internal modulation not available"); }
        }

        /// <summary>
        /// Gets the minimum internal modulation pulse width possible with this device.
        /// </summary>
        public virtual float InternalModulationMinWidth
        {
            get { return internalModulationMinWidth; }
        }

        /// <summary>
        /// The array is indexed by the LightIntensityUnits value, so its order must match that
        /// enum.
        /// </summary>
        public static string[] LightIntensityUnitString = { "", "mW", "mW/cm²", "mW/sr", "lm", "lx", "cd", "%", "V", "mA" };
    }

    public abstract class LinearizedLightSource : AdjustableLightSource
    {
        /// <summary>
        /// Contains the correction coefficients in the form [offset, lin., quadr., ...]. Only used if UseLinearityCorrection = true.
        /// </summary>
        protected float[] linearityCoefficients = null;
        protected float maxUncorrectedPower;
        protected bool useLinearityCorrection = true;

        /// <summary>
        /// Gets or sets a value if the coefficients for linearity correction shall be used. 
        /// </summary>
        public virtual bool UseLinearityCorrection
        {
            get { return useLinearityCorrection; }
            set { useLinearityCorrection = value; }
        }

        /// <summary>
        /// Gets or sets the coefficients for linearity correction. Can also be used for power level control (e.g. for a shutter)
        /// </summary>
        public virtual float[] LinearityCoefficients
        {
            get { return linearityCoefficients; }
            set { linearityCoefficients = value; }
        }

        /// <summary>
        /// Calculates the corrected output power of the device, using the LinearityCoeffiecients
        /// </summary>
        protected float GetCorrectedPower(float uncorrectedPower)
        {
            if (linearityCoefficients == null) { return uncorrectedPower; }
            if (!useLinearityCorrection) { return uncorrectedPower; }
            // With 1 to 4 coefficients the correction is a polynomial with the constant term
            // first, e.g. [0.5, 2] maps 3 to 6.5. Five or more coefficients act as a lookup table
            // indexed by the rounded power, clamped to the table ends.
            switch (linearityCoefficients.Length)
            {
                case 0:
                    return uncorrectedPower;
                case 1:
                    return uncorrectedPower + linearityCoefficients[0];
                case 2:
                    return uncorrectedPower * linearityCoefficients[1] + linearityCoefficients[0];
                case 3:
                    return uncorrectedPower * uncorrectedPower * linearityCoefficients[2] + uncorrectedPower * linearityCoefficients[1] + linearityCoefficients[0];
                case 4:
                    float x = uncorrectedPower * uncorrectedPower;
                    return uncorrectedPower * x * linearityCoefficients[3] + x * linearityCoefficients[2] + uncorrectedPower * linearityCoefficients[1] + linearityCoefficients[0];

                default:
                    int power = (int)(uncorrectedPower + 0.5F);
                    if (power < 0) { return linearityCoefficients[0]; }
                    if (power >= linearityCoefficients.Length) { return linearityCoefficients[linearityCoefficients.Length - 1]; }
                    return linearityCoefficients[power];
            }
        }

        /// <summary>
        /// Calculates the uncorrected output power of the device, using the LinearityCoeffiecients
        /// </summary>
        protected float GetUncorrectedPower(float correctedPower)
        {
            if (linearityCoefficients == null) { return correctedPower; }
            if (!useLinearityCorrection) { return correctedPower; }
            int len = linearityCoefficients.Length;
            switch (len)
            {
                case 0:
                    return correctedPower;
                case 1:
                    return correctedPower - linearityCoefficients[0];
                case 2:
                    // A zero slope cannot be inverted, so 0 is returned.
                    if (linearityCoefficients[1] == 0) { return 0; }
                    return (correctedPower - linearityCoefficients[0]) / linearityCoefficients[1];
                case 3: // solve quadratic equation to get uncorrected power from corrected power
                    float a = linearityCoefficients[2];
                    float b = linearityCoefficients[1];
                    float c = linearityCoefficients[0] - correctedPower;
                    float root = b * b - 4 * a * c;
                    // A zero quadratic term is rejected as in the cubic branch. When there is no
                    // real root the result is 0. Of the two roots, the one within 0 to
                    // maxUncorrectedPower is preferred.
                    if (a == 0) { throw new ArgumentException("Quadratic coefficient must not be 0."); }
                    if (root < 0) { return 0; }
                    // two solutions are possible to the qudratic equation, but only one results in a valid (i.e. non-negative) value
                    float x = (-b + (float)Math.Sqrt(root)) / (2 * a);
                    if (x >= 0 && x <= maxUncorrectedPower) { return x; }
                    return (-b - (float)Math.Sqrt(root)) / (2 * a);
                case 4: // solve cubic equation to get uncorrected power from corrected power
                    a = linearityCoefficients[3];
                    b = linearityCoefficients[2];
                    c = linearityCoefficients[1];
                    float d = linearityCoefficients[0] - correctedPower;
                    #region solution using Cardano's equations
                    // The cubic branch rejects a zero leading term. When the requested power
                    // equals the constant coefficient, 0 is a root and is returned.
                    if (a == 0) { throw new ArgumentException("Cubic coefficient must not be 0."); }
                    if (d == 0) { return 0; }
                    // substitution
                    b /= a; c /= a; d /= a;
                    // substitution
                    double p = ((3.0 * c) - (b * b)) / 9;
                    // Cardano form: the sign of disc = p³ + q² picks one real root (disc > 0), a
                    // repeated root (disc = 0), or three real roots found by the trigonometric
                    // method (disc < 0).
                    double q = -(27.0 * d) + (b * ((9.0 * c) - 2.0 * (b * b)));
                    q /= 54;
                    double disc = p * p * p + q * q;

                    double u1;
                    double term1 = b / 3.0;
                    if (disc > 0)
                    {
                        double r = q + (float)Math.Sqrt(disc);
                        r = (float)((r < 0) ? -Math.Pow(-r, (1.0 / 3.0)) : Math.Pow(r, (1.0 / 3.0)));
                        double t = q - Math.Sqrt(disc);
                        t = (t < 0) ? -Math.Pow(-t, (1.0 / 3.0)) : Math.Pow(t, (1.0 / 3.0));
                        u1 = -term1 + r + t;
                        return (float)u1;
                    }
                    else if (disc == 0)
                    {
                        double r13 = (q < 0) ? -Math.Pow(-q, (1.0 / 3.0)) : Math.Pow(q, (1.0 / 3.0));

                        u1 = -term1 + 2 * r13;
                        double u2 = -(r13 + term1);
                        if (u1 >= 0 && u1 <= maxUncorrectedPower) { return (float)u1; }
                        else return (float)u2;
                    }
                    else
                    {
                        p = -p;
                        double q3 = p * p * p;
                        q3 = Math.Acos(q / Math.Sqrt(q3));
                        double factor = 2 * Math.Sqrt(p);
                        u1 = -term1 + factor * Math.Cos(q3 / 3);
                        double u2 = -term1 + factor * Math.Cos((q3 + (2 * Math.PI)) / 3);
                        double u3 = -term1 + factor * Math.Cos((q3 + (4 * Math.PI)) / 3);
                        // Among the real roots, the first one in the range 0 to
                        // maxUncorrectedPower is returned. If none fits, the last candidate is
                        // returned.
                        if (u1 >= 0 && u1 <= maxUncorrectedPower) { return (float)u1; }
                        if (u2 >= 0 && u2 <= maxUncorrectedPower) { return (float)u2; }
                        else return (float)u3;
                    }
                #endregion
                // For a lookup table the inverse is the index of the closest entry, so the
                // uncorrected power is an integer index. An empty table cannot reach this branch.
                default: // maps the values using a lookup table by choosing the nearest entry
                    int minIndex = -1;
                    float minDiff = Single.MaxValue;
                    for (int p2 = 0; p2 < linearityCoefficients.Length; p2++)
                    {
                        float diff = Math.Abs(linearityCoefficients[p2] - correctedPower);
                        if (diff < minDiff) { minDiff = diff; minIndex = p2; }
                    }
                    return minIndex;
            }
        }

        /// <summary>
        /// Saves the user calibration data to the file CalibrationData_xxx.dat in the path MelnoDex.CalibrationDataPath.
        /// Use LoadUserCalibration to reload this calibration.
        /// </summary>
        public virtual void SaveUserCalibration()
        {
            if (!System.IO.Directory.Exists(CalibrationDataPath))
            {
                System.IO.Directory.CreateDirectory(CalibrationDataPath);
            }
            SaveUserCalibrationToFile(calibrationDataFilename);
        }

        /// <summary>
        /// Saves the user calibration data to the specified file.
        /// Use LoadUserCalibrationFromFile to reload this calibration.
        /// </summary>
        public void SaveUserCalibrationToFile(string Filename)
        {
            string message = "V1.0";
            // The file is "V1.0" followed by one invariant-culture coefficient per line. Without
            // coefficients only "V1.0" is written, which loads as no correction.
            for (int p = 0; linearityCoefficients != null && p < linearityCoefficients.Length; p++)
            {
                message += Environment.NewLine + linearityCoefficients[p].ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            System.IO.File.WriteAllText(Filename, message);
        }

        /// <summary>
        /// Gets the path where the user calibration data of this device is saved.
        /// </summary>
        public static string CalibrationDataPath
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), System.IO.Path.Combine("RENVORA_Photonics_GmbH", "MelnoDex"));
            }
        }

        private string calibrationDataFilename
        {
            get
            {
                string name = "CalibrationData_" + ModelName;
                // The serial number is added to the file name only if it is valid in a file name.
                // Otherwise all devices of one model share a file.
                if (!string.IsNullOrEmpty(SerialNo) && SerialNo.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0)
                {
                    name += "_sn" + SerialNo;
                }
                name += ".dat";
                return System.IO.Path.Combine(CalibrationDataPath, name);
            }
        }

        /// <summary>
        /// Loads the user calibration saved with SaveUserCalibration.
        /// </summary>
        public virtual void LoadUserCalibration()
        {
            if (System.IO.File.Exists(calibrationDataFilename))
            {
                LoadUserCalibrationFromFile(calibrationDataFilename);
            }
            else
            {
                linearityCoefficients = null;
            }
        }

        /// <summary>
        /// Loads the user calibration saved with SaveUserCalibration from the specified file.
        /// </summary>
        public void LoadUserCalibrationFromFile(string Filename)
        {
            try
            {
                string[] values = System.IO.File.ReadAllLines(Filename);
                // A wrong header, an unreadable file or a bad number all leave the object
                // uncorrected (null coefficients) rather than throwing.
                if (values[0] != "V1.0") { linearityCoefficients = null; return; }
                linearityCoefficients = new float[values.Length - 1];
                for (int p = 0; p < linearityCoefficients.Length; p++)
                {
                    linearityCoefficients[p] = float.Parse(values[p + 1], System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            catch
            {
                linearityCoefficients = null;
            }
        }
    }
}
