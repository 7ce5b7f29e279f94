using System;

namespace MelnoDex
{
    /// <summary>
    /// Defines functions to setup and control a digital I/O interface.
    /// </summary>
    public abstract class DigitalInterface : Device
    {
        /// <summary>
        /// This event fires when the pin states has been changed.
        /// </summary>
        public event EventHandler OutputChanged;
    /// <summary>
    /// Derived classes call this after pin states change. With no handlers the event is null, hence
    /// the check.
    /// </summary>
    protected virtual void OnOutputChanged() {
      if (OutputChanged != null) {
        OutputChanged(this, EventArgs.Empty);
      }
    }

    #region Output methods
    /// <summary>
    /// Gets or sets all digital output pins.
    /// </summary>
    public abstract int AllPins
        {
            // Valid pin numbers for GetPin and SetPin depend on NumPins, which is 0 until a
            // derived class sets numPins.
            get;
            set;
        }
		
		/// <summary>
		/// Reads the state of the specified pin.
		/// </summary>
		public abstract bool GetPin(int pin);

		/// <summary>
		/// Changes the state of the specified pin.
		/// </summary>
		public abstract void SetPin(int pin, bool state);

		#endregion

		#region Properties
		/// <summary>
		/// Gets the number of pins this device has.
		/// </summary>
		public int NumPins => numPins;
		#endregion

		#region Member fields
		/// <summary>
		/// Stores the number of pins of this device
		/// </summary>
        protected int numPins;
        #endregion
    }
}
