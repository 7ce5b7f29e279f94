using System;

namespace MelnoDex
{
    /// <summary>
    /// Provides values that describe the result of the auto-exposure procedure
    /// </summary>
    public enum AutoExposureResults
    {
        /// <summary>
        /// The exposure time was not changed
        /// </summary>
        NotChanged = 0,

        /// <summary>
        /// The exposure time was changed
        /// </summary>
        Changed = 1,

        /// <summary>
        /// There is too much light for a suitable exposure time
        /// </summary>
        TooMuchLight = 2,

        /// <summary>
        /// There is too little light for a suitable exposure time
        /// </summary>
        TooLittleLight = 3,

        /// <summary>
        /// No auto-exposure result is available
        /// </summary>
        NotAvailable = 4,
    }

    /// <summary>
    /// Provides values that describe which auxiliary interfaces a device supports
    /// </summary>
    public enum AuxInterfaces
    {
        /// <summary>
        /// The device has no auxiliary interface
        /// </summary>
        None = 0,

        /// <summary>
        /// The device has an I2C interface that is accessible via the Device.Read AuxI2CMessage and Device.Write AuxI2CMessage methods
        /// </summary>
        I2C = 1,

        /// <summary>
        /// The device has an SPI interface that is accessible via the Device.Read AuxSpiMessage and Device.Write AuxSpiMessage methods
        /// </summary>
        SPI = 2,

        /// <summary>
        /// The device has an RS232 interface that is accessible via the Device.Read AuxRS232Message and Device.Write AuxRS232Message methods
        /// </summary>
        RS232 = 3,

        /// <summary>
        /// The device has a low-level I2C interface (available in the developer version of the spectrometer only) which gives complete control, but no accompanying functionality.
        /// </summary>
        I2CLowLevel = 101,
    }

    /// <summary>
    /// Specifies what kind of processing the spectrometer can do on spectral data.
    /// The individual values can be combined using the logical OR operator (|).
    /// </summary>
    [Flags]
    public enum SpectrometerProcessing
    {
        /// <summary>
        /// Specifies that the user can adjust spectral offsets
        /// </summary>
        AdjustOffset = 0x0001,

        /// <summary>
        /// Sspecifies that the spectrometer can apply a nonlinearity correction
        /// </summary>
        CorrectNonlinearity = 0x0002,

        /// <summary>
        /// Specifies that the spectrometer can remove permanent bad pixels
        /// </summary>
        RemovePermanentBadPixels = 0x0004,

        /// <summary>
        /// Specifies that the spectrometer can subtract a dark spectrum
        /// </summary>
        SubtractDark = 0x0008,

        /// <summary>
        /// Specifies that the spectrometer can remove temporary bad pixels
        /// </summary>
        RemoveTemporaryBadPixels = 0x0010,

        /// <summary>
        /// Specifies that the spectrometer can apply a straylight correction
        /// </summary>
        CompensateStraylight = 0x0020,

        /// <summary>
        /// Specifies that the spectrometer can normalize spectral data to 100 ms exposures.
        /// </summary>
        NormalizeExposureTime = 0x0040,

        /// <summary>
        /// Specifies that the spectrometer can apply an intensity calibration
        /// </summary>
        SensitivityCalibration = 0x0080,

        /// <summary>
        /// Specifies that the spectrometer can apply sensitivity smoothing
        /// </summary>
        SensitivitySmoothing = 0x0100,

        /// <summary>
        /// Specifies that the spectrometer supports trimming and/or binning
        /// </summary>
        TrimmingAndBinning = 0x0200,

        /// <summary>
        /// Specifies that the spectrometer supports spectral smoothing
        /// </summary>
        Smoothing = 0x0400,

        /// <summary>
        /// Specifies that the spectrometer can shift the scale of spectral data up(or down) to make maximum use of the available 16 - bit value range.
        /// </summary>
        ScaleTo16BitRange = 0x0800
    }
 }
