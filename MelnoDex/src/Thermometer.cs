namespace MelnoDex
{
/// <summary>
/// Defines methods for a temperature measuring instrument.
/// </summary>
public abstract class Thermometer : Device
{
	/// <summary>
	/// Gets the current temperature in °C.
	/// </summary>
	public abstract float ActualTemp
	{
		// The value is in °C. Check SensorOK to know whether it is valid.
		get;
	}
        
    /// <summary>
    /// Returns true if the sensor operate and deliver a valid temperature.
    /// </summary>
    public abstract bool SensorOK
    {
        get;
    }
}
}
