namespace MelnoDex {
	/// <summary>
	/// Defines methods for a wavelength meter / wavemeter.
	/// </summary>
	public abstract class Wavelengthmeter : Device {
        /// <summary>
        /// Gets the measured wavelength of the optical input signal in nm.
        /// </summary>
        public abstract float Wavelength {
			// This is measured in nm. It is read-only, so it cannot be set.
			get;
		}
	}
}
