using System;

namespace MelnoDex
{
	/// <summary>
	/// Defines the basic functions of a spectrometer: exposure settings, acquisition, status,
	/// wavelength scale, temperature, I/O pins and external triggering.
	/// </summary>
	public abstract class Spectrometer : Device
	{
		#region Member fields
		/// <summary>
		/// Number of values in a spectrum returned by GetSpectrum()
		/// </summary>
		protected int pixelCount;

		/// <summary>
		/// Number of exposures averaged into one spectrum
		/// </summary>
		protected int averaging = 1;

		/// <summary>
		/// Largest allowed averaging value
		/// </summary>
		protected int maxAveraging = 1;

		/// <summary>
		/// Shortest allowed exposure time in seconds
		/// </summary>
		protected float minExposureTime;

		/// <summary>
		/// Longest allowed exposure time in seconds
		/// </summary>
		protected float maxExposureTime;

		/// <summary>
		/// Number of I/O pins
		/// </summary>
		protected int numIOPins;

		/// <summary>
		/// Coefficients of the polynomial from pixel index to wavelength in nm, constant first
		/// </summary>
		protected double[] wavelengthCoefficients;

		/// <summary>
		/// True if the external trigger reacts on the rising edge
		/// </summary>
		protected bool externalTriggerRisingEdge = true;

		/// <summary>
		/// The array has one slot per SpectrometerTriggerOptions value, indexed by the enum's integer value.
		/// </summary>
		protected bool[] triggerOptionAvailable = new bool[Enum.GetValues(typeof(SpectrometerTriggerOptions)).Length];
		#endregion

		#region Events
		/// <summary>
		/// Occurs whenever the exposure time has changed.
		/// </summary>
		public event EventHandler ExposureTimeChanged;

		/// <summary>
		/// Raises the ExposureTimeChanged event.
		/// </summary>
		protected virtual void OnExposureTimeChanged()
		{
			if (ExposureTimeChanged != null) { ExposureTimeChanged(this, EventArgs.Empty); }
		}

		/// <summary>
		/// Occurs whenever the averaging has changed.
		/// </summary>
		public event EventHandler AveragingChanged;

		/// <summary>
		/// Raises the AveragingChanged event.
		/// </summary>
		protected virtual void OnAveragingChanged()
		{
			if (AveragingChanged != null) { AveragingChanged(this, EventArgs.Empty); }
		}
		#endregion

		#region Exposure settings
		/// <summary>
		/// Gets or sets the exposure time in seconds.
		/// </summary>
		public abstract float ExposureTime { get; set; }

		/// <summary>
		/// Gets the shortest exposure time in seconds.
		/// </summary>
		public virtual float MinExposureTime => minExposureTime;

		/// <summary>
		/// Gets the longest exposure time in seconds.
		/// </summary>
		public virtual float MaxExposureTime => maxExposureTime;

		/// <summary>
		/// Gets or sets the number of exposures averaged into one spectrum (1 to MaxAveraging).
		/// </summary>
		public virtual int Averaging
		{
			get { return averaging; }
			set
			{
				if (value > maxAveraging) throw new ArgumentOutOfRangeException("Averaging is too large");
				if (value < 1) throw new ArgumentOutOfRangeException("Averaging must be positive");
				averaging = value;
				OnAveragingChanged();
			}
		}

		/// <summary>
		/// Gets the largest averaging value.
		/// </summary>
		public virtual int MaxAveraging => maxAveraging;
		#endregion

		#region Acquisition
		/// <summary>
		/// Starts an exposure.
		/// </summary>
		public abstract void StartExposure();

		/// <summary>
		/// Cancels a running exposure.
		/// </summary>
		public abstract void CancelExposure();

		/// <summary>
		/// Gets the current status of the spectrometer.
		/// </summary>
		public abstract SpectrometerStatus Status { get; }

		/// <summary>
		/// Gets the number of spectra that have been read but not yet fetched.
		/// </summary>
		public abstract int AvailableSpectra { get; }

		/// <summary>
		/// Gets the latest spectrum.
		/// </summary>
		public abstract float[] GetSpectrum();

		/// <summary>
		/// Gets the time stamp of the latest spectrum.
		/// </summary>
		public abstract DateTime TimeStamp { get; }

		/// <summary>
		/// Gets the fraction of the value range used by the latest spectrum.
		/// </summary>
		public abstract float LoadLevel { get; }

		/// <summary>
		/// Gets the number of values in a spectrum.
		/// </summary>
		public virtual int PixelCount => pixelCount;
		#endregion

		#region Wavelengths
		/// <summary>
		/// Gets or sets the coefficients of the polynomial from pixel index to wavelength, constant first.
		/// </summary>
		public abstract double[] WavelengthCoefficients { get; set; }

		/// <summary>
		/// Gets the wavelength in nm of each of the PixelCount pixels.
		/// </summary>
		public virtual double[] GetWavelengths()
		{
			double[] coefficients = WavelengthCoefficients;
			double[] wavelengths = new double[PixelCount];
			for (int pixel = 0; pixel < wavelengths.Length; pixel++)
			{
				// Horner form, highest power first
				double value = 0.0;
				for (int n = coefficients.Length - 1; n >= 0; n--)
				{
					value = value * pixel + coefficients[n];
				}
				wavelengths[pixel] = value;
			}
			return wavelengths;
		}
		#endregion

		#region Temperature
		/// <summary>
		/// Gets a value indicating whether the spectrometer can read its temperature.
		/// </summary>
		public abstract bool CanReadTemperature { get; }

		/// <summary>
		/// Gets the spectrometer temperature in °C.
		/// </summary>
		public abstract float Temperature { get; }
		#endregion

		#region I/O pins
		/// <summary>
		/// Sets the configuration of an I/O pin.
		/// </summary>
		/// <returns>True if the pin could be configured.</returns>
		public abstract bool SetIOPinConfiguration(int pin, SpectrometerIOConfiguration config);

		/// <summary>
		/// Gets the configuration of an I/O pin.
		/// </summary>
		public abstract SpectrometerIOConfiguration GetIOPinConfiguration(int pin);

		/// <summary>
		/// Gets the states of the I/O pins as a bit mask.
		/// </summary>
		public virtual int IOPins
		{
			get { return 0; }
		}
		#endregion

		#region External trigger
		/// <summary>
		/// Gets or sets how external triggering is handled. A spectrometer without this feature always gives FreeRunningTriggerEnd.
		/// </summary>
		public virtual SpectrometerTriggerOptions TriggerOption
		{
			get { return SpectrometerTriggerOptions.FreeRunningTriggerEnd; }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets or sets the index of the I/O pin used as trigger input. A spectrometer without this feature gives 0.
		/// </summary>
		public virtual int ExternalTriggerSource
		{
			get { return 0; }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets or sets whether triggering is done at the rising edge. A spectrometer without this feature always gives true.
		/// </summary>
		public virtual bool ExternalTriggerRisingEdge
		{
			get { return externalTriggerRisingEdge; }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets or sets whether exposures wait for an external trigger. A spectrometer without this feature gives false.
		/// </summary>
		public virtual bool UseExternalTrigger
		{
			get { return false; }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets a value indicating whether the spectrometer supports external triggering.
		/// </summary>
		public virtual bool CanUseExternalTrigger
		{
			get { return false; }
		}
		#endregion
	}
}
