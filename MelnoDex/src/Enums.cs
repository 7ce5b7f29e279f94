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
        /// Specifies that no processing is applied (raw data)
        /// </summary>
        None = 0,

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

    /// <summary>
    /// Provides values that describe the state of a spectrometer.
    /// Negative values mean that the spectrometer is stopped.
    /// </summary>
    public enum SpectrometerStatus
    {
        /// <summary>
        /// The device has stopped because of an error
        /// </summary>
        Error = -2,

        /// <summary>
        /// The device connection is closed
        /// </summary>
        Closed = -1,

        /// <summary>
        /// The device is ready for a new exposure
        /// </summary>
        Idle = 0,

        /// <summary>
        /// The device waits for an external trigger signal
        /// </summary>
        WaitingForTrigger = 1,

        /// <summary>
        /// The device is taking a spectrum
        /// </summary>
        TakingSpectrum = 2,
    }

    /// <summary>
    /// Provides values that describe the configuration of a spectrometer's I/O pin
    /// </summary>
    public enum SpectrometerIOConfiguration
    {
        /// <summary>
        /// The pin is an input
        /// </summary>
        Input = 0,

        /// <summary>
        /// The pin is an output at low level
        /// </summary>
        OutputConstantLow = 1,

        /// <summary>
        /// The pin is an output at high level
        /// </summary>
        OutputConstantHigh = 2,

        /// <summary>
        /// The pin is an output that is high during the exposure
        /// </summary>
        OutputPulsedDuringExposure = 3,
    }

    /// <summary>
    /// Provides values that describe how an external trigger starts exposures
    /// </summary>
    public enum SpectrometerTriggerOptions
    {
        /// <summary>
        /// Exposures run freely; the trigger ends the current exposure
        /// </summary>
        FreeRunningTriggerEnd = 0,

        /// <summary>
        /// Exposures run freely; the trigger starts the next exposure
        /// </summary>
        FreeRunningTriggerStart = 1,

        /// <summary>
        /// Each trigger starts one exposure
        /// </summary>
        HardwareTriggered = 2,
    }

    /// <summary>
    /// Provides values that describe the kind of a light source
    /// </summary>
    public enum LightSourceType
    {
        /// <summary>
        /// A laser
        /// </summary>
        Laser = 0,

        /// <summary>
        /// A light emitting diode
        /// </summary>
        LED = 1,

        /// <summary>
        /// An incandescent lamp
        /// </summary>
        IncandescentLamp = 2,
    }

    /// <summary>
    /// Provides values that describe the state of a light source.
    /// The individual values can be combined using the logical OR operator (|).
    /// </summary>
    [Flags]
    public enum LightSourceStatusFlags
    {
        /// <summary>
        /// The light source is disabled
        /// </summary>
        Disabled = 0x0001,

        /// <summary>
        /// The light source is enabled and waits for its emission delay
        /// </summary>
        TurnOnDelay = 0x0002,

        /// <summary>
        /// The key switch is open
        /// </summary>
        KeyswitchOpen = 0x0004,

        /// <summary>
        /// The interlock is open
        /// </summary>
        InterlockOpen = 0x0008,

        /// <summary>
        /// The temperature is too high
        /// </summary>
        TemperaureTooHigh = 0x0010,

        /// <summary>
        /// The temperature is too low
        /// </summary>
        TemperatureTooLow = 0x0020,

        /// <summary>
        /// The light source reports an error
        /// </summary>
        Error = 0x0040,
    }

    /// <summary>
    /// Provides the units of light intensity, in the order of AdjustableLightSource.LightIntensityUnitString
    /// </summary>
    public enum LightIntensityUnits
    {
        /// <summary>
        /// Arbitrary units
        /// </summary>
        Arbitrary = 0,

        /// <summary>
        /// mW
        /// </summary>
        Milliwatt = 1,

        /// <summary>
        /// mW/cm²
        /// </summary>
        MilliwattPerSquareCentimeter = 2,

        /// <summary>
        /// mW/sr
        /// </summary>
        MilliwattPerSteradian = 3,

        /// <summary>
        /// lm
        /// </summary>
        Lumen = 4,

        /// <summary>
        /// lx
        /// </summary>
        Lux = 5,

        /// <summary>
        /// cd
        /// </summary>
        Candela = 6,

        /// <summary>
        /// %
        /// </summary>
        Percent = 7,

        /// <summary>
        /// V
        /// </summary>
        Volt = 8,

        /// <summary>
        /// mA
        /// </summary>
        Milliampere = 9,
    }

    /// <summary>
    /// Provides values that describe how a light source is modulated
    /// </summary>
    public enum ModulationModes
    {
        /// <summary>
        /// Constant output set by the device
        /// </summary>
        InternalConstant = 0,

        /// <summary>
        /// Output follows an external analog signal
        /// </summary>
        ExternalAnalog = 1,

        /// <summary>
        /// Output is switched by an external digital signal
        /// </summary>
        ExternalDigital = 2,

        /// <summary>
        /// Output follows combined external analog and digital signals
        /// </summary>
        ExternalCombined = 3,
    }

    /// <summary>
    /// Provides the waveforms of a frequency generator
    /// </summary>
    public enum Waveforms
    {
        /// <summary>
        /// Sine wave
        /// </summary>
        Sine = 0,

        /// <summary>
        /// Square wave
        /// </summary>
        Square = 1,

        /// <summary>
        /// Triangle wave
        /// </summary>
        Triangle = 2,
    }
 }
