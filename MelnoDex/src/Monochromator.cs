using System;

namespace MelnoDex
{
    /// <summary>
    /// Defines methods for a wavelength selector / monochromator.
    /// </summary>
    public abstract class Monochromator : Device
    {
        /// <summary>
		/// This event fires when the wavelength has been changed.
        /// </summary>
        public event EventHandler WavelengthChanged;
		/// <summary>
		/// Derived classes call this after the wavelength changes. With no handlers the event is
		/// null, hence the check.
		/// </summary>
		protected virtual void OnWavelengthChanged() {
			if (WavelengthChanged != null) {
				WavelengthChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>
        /// Gets or sets the selected wavelength in nm.
        /// </summary>
		public abstract double Wavelength
        {
            // Wavelength is a double in nm, while the per-grating limits are stored as float.
            get;
            set;
        }
        
        /// <summary>
        /// Returns the number of installed gratings (1..4).
        /// </summary>
        public int NumGratings => numGratings;
        /// <summary>
        /// Returns the minimum wavelength of the selected grating.
        /// </summary>
        public float CurrentMinWavelength => minWavelength[Grating];
        /// <summary>
		/// Returns the minimum wavelength of the specified grating (1..NumberOfGratings).
        /// </summary>
        /// <param name="Grating">Grating number, starts with index 1.</param>
		public float MinWavelength(int Grating) {
			// Grating numbers index the arrays directly, so each array needs at least numGratings
			// + 1 entries. Numbers above numGratings or below 1 throw ArgumentException.
			if(Grating > numGratings || Grating < 1) {
				throw new ArgumentException("Invalid grating number.");
			}
			return minWavelength[Grating];
		}
		/// <summary>
        /// Returns the maximum wavelength of the selected grating.
        /// </summary>
        public float CurrentMaxWavelength => maxWavelength[Grating];
        /// <summary>
		/// Returns the maximum wavelength of the specified grating (1..NumberOfGratings).
        /// </summary>
        /// <param name="Grating">Grating number, starts with index 1.</param>
		public float MaxWavelength(int Grating) {
			// This uses the same indexing and range check as MinWavelength.
			if(Grating > numGratings || Grating < 1) {
				throw new ArgumentException("Invalid grating number.");
			}
			return maxWavelength[Grating];
		}
		/// <summary>
		/// Returns the internal name of the specified grating(index 1..N).
        /// </summary>
        /// <param name="Grating">Grating number, starts with index 1.</param>
		public string GratingName(int Grating) {
			// gratingName is indexed by grating number in the same way as the wavelength arrays.
			if(Grating > numGratings || Grating < 1) {
				throw new ArgumentException("Invalid grating number.");
			}
			return gratingName[Grating];
		}

		/// <summary>
		/// Gets or sets the installed grating (1..NumberOfGratings).
		/// </summary>
		public abstract int Grating
		{
			// The selected grating decides which entries CurrentMinWavelength and
			// CurrentMaxWavelength return.
			get;
			set;
        }
        #region wavelength members
        /// <summary>
        /// Gets a value that indicates if the wavelength has been reached.
        /// </summary>
        public abstract bool WavelengthReached
        {
            get;
        }
        #endregion

        #region Member fields

        /// <summary>
        /// Stores the number of installed gratings (1..4)
        /// </summary>
        protected int numGratings;

        /// <summary>
        /// Stores the minimum wavelength of each installed grating in nm.
        /// </summary>
        protected float[] minWavelength;
        /// <summary>
        /// Stores the maximum wavelength of each installed grating in nm.
        /// </summary>
        protected float[] maxWavelength;
        /// <summary>
        /// Stores the names of each installed grating.
        /// </summary>
        protected String[] gratingName;
    #endregion
    }
}
