namespace MelnoDex
{
    /// <summary>
    /// Defines methods to control a temperature-regulated device (a thermoelectric cooler or heater).
    /// </summary>
    public abstract class TempController : Thermometer
    {
        /// <summary>
        /// Gets the minimum temperature in °C which can be reached with this device.
        /// </summary>
        public virtual float MinTemp => minTemp;
        /// <summary>
        /// Gets the maximum temperature in °C which can be reached with this device.
        /// </summary>
        public virtual float MaxTemp => maxTemp;
    #region Temperature members
    /// <summary>
    /// Gets or sets the target temperature in °C.
    /// </summary>
    public abstract float TargetTemp
        {
            // This is in °C. MinTemp..MaxTemp give the reachable range, and both are 0 until a
            // derived class sets minTemp and maxTemp.
            get;
            set;
        }
        
        /// <summary>
        /// Gets or sets active temperature control.
        /// This value stays true independently of the voltage status (off/on/current limited)
        /// </summary>
        public abstract bool ActiveControl
        {
            // This flag is separate from the output state. It stays true while the output is off
            // or current limited.
            get;
            set;
        }
        
        /// <summary>
        /// Returns true if temperature control is active and the target temperature has been reached.
        /// </summary>
        public abstract bool TargetReached
        {
            // This is true only while control is active and the target has been reached.
            get;
        }

        #endregion

        #region Member fields
        /// <summary>
        /// Saves the temperature range, which is devico specific.
        /// </summary>
        protected float minTemp;
        /// <summary>
        /// Saves the temperature range, which is devico specific.
        /// </summary>
        protected float maxTemp;
        #endregion
    }
}
