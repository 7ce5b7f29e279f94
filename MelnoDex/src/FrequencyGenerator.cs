using System;

namespace MelnoDex
{
    /// <summary>
    /// Defines methods for a signal generator, e.g. for intensity modulation.
    /// </summary>
    public abstract class FrequencyGenerator : Device
    {
        /// <summary>
        /// There is one flag per value defined in Waveforms. All flags start false until a derived
        /// class marks a waveform as available.
        /// </summary>
        protected bool[] waveformAvailable = new bool[Enum.GetValues(typeof(Waveforms)).Length];

        /// <summary>
        /// Indicates if a waveform form is available for SignalGenerator control (no checking)
        /// </summary>
        public virtual bool WaveformAvailable(Waveforms waveform) {
            // The cast value of the waveform is the index.
            return waveformAvailable[(int)waveform];
        }

        /// <summary>
        /// Gets the maximum frequency this device supports.
        /// </summary>
        public virtual float MaxFrequency => maxFrequency;
        /// <summary>
        /// Gets the maximum AC or DC peak voltage this generator supports in volts.
        /// </summary>
        public virtual float MaxVoltage => maxVoltage;

        /// <summary>
        /// Gets or sets the output frequency in Hz (0..MaxFrequency).
        /// </summary>
        public abstract float Frequency
        {
            // The range is 0..MaxFrequency in Hz. maxFrequency is 0 until a derived class sets it.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the peak voltage in V (0..MaxVoltage).
        /// </summary>
        public abstract float Voltage
        {
            // The range is 0..MaxVoltage in V. maxVoltage is 0 until a derived class sets it.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the DC voltage of the signal in V.
        /// </summary>
        public abstract float OffsetVoltage
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets which waveform is used for frequency modulation.
        /// </summary>
        public abstract Waveforms Waveform
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the duty cycle of the signal. The default implementation only supports 0.5.
        /// </summary>
        public virtual float DutyCycle
        {
            get { return 0.5f; }
            set
            {
                // The comparison is exact, so any value other than 0.5f throws
                // NotImplementedException. For example, 0.50001f is rejected.
                if(value != 0.5f){
                    throw new NotImplementedException("Duty cycle not supported");
                }
            }
        }
        /// <summary>
        /// Gets a value indicating if automatic frequency modulation mode is enabled
        /// </summary>
        public abstract bool Enabled
        {
            get;
            set;
        }

        #region Member fields
        /// <summary>
        /// Stores the maximum frequency this device supports
        /// </summary>
        protected float maxFrequency;
        /// <summary>
        /// Stores the maximum AC or DC peak voltage this generator supports in volts
        /// </summary>
        protected float maxVoltage;
        #endregion
    }
}
