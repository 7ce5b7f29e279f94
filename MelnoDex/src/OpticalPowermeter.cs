namespace MelnoDex
{
    /// <summary>
    /// Defines methods for an optical power meter with wavelength correction.
    /// </summary>
    public abstract class OpticalPowermeter : Device
    {
        /// <summary>
        /// Gets the actual measured optical power in W. Returns NaN on error.
        /// </summary>
        public abstract float Power
        {
            // On error this is NaN. NaN compares unequal to every value, itself included, so test
            // it with float.IsNaN.
            get;
        }
        
        /// <summary>
        /// Gets the lowest wavelength in nm this instrument can measure.
        /// </summary>
        public virtual float MinWavelength => minWavelength;
        /// <summary>
        /// Gets the highest wavelength in nm this instrument can measure.
        /// </summary>
        public virtual float MaxWavelength => maxWavelength;
        /// <summary>
        /// Sets / gets the wavelength of the optical input signal in nm.
        /// </summary>
        public abstract float Wavelength
        {
            // This is in nm. MinWavelength..MaxWavelength are 0 until a derived class sets them.
            get;
            set;
        }
        
        /// <summary>
        /// Gets the diameter of the detector aperture in meters
        /// </summary>
        public virtual float ApertureSize => apertureSize;

        #region Member fields
        /// <summary>
        /// Stores the lowest wavelength in nm which can be measured
        /// </summary>
        protected float minWavelength;
        /// <summary>
        /// Stores the highest wavelength in nm which can be measured
        /// </summary>
        protected float maxWavelength;
    /// <summary>
    /// ApertureSize reports -1 until a derived class stores a diameter in meters.
    /// </summary>
    protected float apertureSize = -1;

    #endregion
    }
}
