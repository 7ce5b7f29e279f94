using System;

namespace MelnoDex
{
	/// <summary>
	/// Defines the members of a device whose temperature is controlled to a target value.
	/// </summary>
	public interface ITemperatureControlled
	{
		/// <summary>
		/// Gets the measured temperature.
		/// </summary>
		float ActualTemperature { get; }

		/// <summary>
		/// Gets or sets the target temperature.
		/// </summary>
		float TargetTemperature { get; set; }

		/// <summary>
		/// Gets a value indicating whether the temperature has reached the target value.
		/// </summary>
		bool TargetTemperatureReached { get; }

		/// <summary>
		/// Gets a value indicating whether the target temperature can be set.
		/// </summary>
		bool CanSetTargetTemperature { get; }

		/// <summary>
		/// Occurs after the target temperature has been changed.
		/// </summary>
		event EventHandler TargetTemperatureChanged;

		/// <summary>
		/// Gets the minimum controllable temperature.
		/// </summary>
		float MinTemperature { get; }

		/// <summary>
		/// Gets the maximum controllable temperature.
		/// </summary>
		float MaxTemperature { get; }

		/// <summary>
		/// Gets the default temperature, the base of the target temperature.
		/// </summary>
		float DefaultTemperature { get; }
	}
}
