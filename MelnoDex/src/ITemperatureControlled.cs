namespace MelnoDex
{
	/// <summary>
	/// Marks a device whose temperature is controlled to a target value.
	/// </summary>
	public interface ITemperatureControlled
	{
	}
}
