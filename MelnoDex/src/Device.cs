using System;

namespace MelnoDex
{
    /// <summary>
    /// Defines the basic functions of a device.
    /// </summary>
	public abstract class Device
    {
        #region Abstracts
        /// <summary>
        /// Opens the connection to the device.
        /// </summary>
        public abstract void Open();

		/// <summary>
		/// Closes the connection to the device.
		/// </summary>
		public abstract void Close();
		#endregion

		#region Static methods
		/// <summary>
		/// Searches all known devices and returns the ones which could be found.
		/// </summary>
		public static Device[] SearchDevices() {
			// Static methods cannot be overridden, so a call through Device itself always throws.
			// Derived types can only hide this method with their own static one.
			throw new NotSupportedException();
		}
		#endregion

		#region Public members
		/// <summary>
		/// Gets a value that tells whether the device is opened or not.
		/// </summary>
		public virtual bool IsOpen => isOpen;

		/// <summary>
		/// Gets the device manufacturer as reported in the device identity, or null.
		/// </summary>
		public string Manufacturer => manufacturer;

        /// <summary>
        /// Gets the model name of the device.
        /// </summary>
        public string ModelName => modelName;

		/// <summary>
		/// Gets the serial number of the device, if present.
		/// </summary>
		public string SerialNo => serialNo;

		/// <summary>
		/// Gets the device port name.
		/// </summary>
		public string PortName => portName;
		#endregion

		#region Device check methods
		/// <summary>
		/// Checks if the device is still connected and updates the IsOpen status accordingly.
		/// </summary>
		public virtual bool CheckDeviceRemoved() {
			// The default never detects removal and leaves isOpen unchanged.
			return false;
		}

		#endregion

		/// <summary>
		/// Gets a string describing the device by model name, serial no and port.
		/// </summary>
		public virtual string DetailedDeviceName
        {
			get
            {
				// Example: model "X1", serial "123", port "COM3" gives "X1 (s/n: 123) on port
				// COM3". An empty or null serial or port leaves that part out.
				string text = modelName;
				if (!String.IsNullOrEmpty(serialNo)) {
					text = text + " (s/n: " + serialNo + ")";
				}
				if (!String.IsNullOrEmpty(portName)) {
					text = text + " on port " + portName;
				}
				return text;
			}
		}

		/// <summary>
		/// Gets a value that indicates whether the specified device is the same as the current device.
		/// </summary>
		/// <param name="OtherDevice">The device to compare with the current device.</param>
		/// <returns>True if the detailed device names are the same, else false</returns>
		public virtual bool IsSameDeviceAs(Device OtherDevice) {
			if (OtherDevice == null) {
				// A null argument throws instead of comparing as not equal.
				throw new NullReferenceException();
			}
			// Identity rests only on the name string. Two devices with the same model and no
			// serial or port compare as the same.
			return OtherDevice.DetailedDeviceName == this.DetailedDeviceName;
		}

		#region Member fields
		/// <summary>
		/// Stores if the device is open or closed
		/// </summary>
		protected bool isOpen;

		/// <summary>
		/// Stores the device manufacturer as reported in the device identity, or null
		/// </summary>
		protected String manufacturer = "";

		/// <summary>
		/// Stores the device model name
		/// </summary>
        protected String modelName = "";

		/// <summary>
		/// Stores the unique device serial number
		/// </summary>
		protected String serialNo = "";

		/// <summary>
		/// Stores the device port name (Com/Parallel/USB/Ethernet port)
		/// </summary>
		protected String portName = "";
        #endregion
    }
}
