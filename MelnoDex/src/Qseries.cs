using System.Collections.Generic;

namespace MelnoDex
{
	/// <summary>
	/// Driver for the Qseries spectrometers: every device of the Qstick interface class, which
	/// speaks the Qstick protocol.
	/// </summary>
	public class Qseries : Qstick
	{
		/// <summary>
		/// Searches for devices of the Qseries family
		/// </summary>
		/// <returns>An array of Qseries objects; the objects are not yet opened.</returns>
		public static new Qseries[] SearchDevices()
		{
			List<Qseries> devices = new List<Qseries>();
			foreach (string path in WinUsbInterface.GetUsbDevicePaths(null, InterfaceClassGuid))
			{
				Qseries dev = new Qseries(path);
				// Devices with an empty model name are skipped, as in Qstick.SearchDevices.
				if (dev.ModelName != "")
				{
					devices.Add(dev);
				}
			}
			return devices.ToArray();
		}

		/// <summary>
		/// Creates a new Qseries object
		/// </summary>
		/// <param name="DevicePath">The path returned from SearchDevices()</param>
		public Qseries(string DevicePath)
			: base(DevicePath)
		{
		}
	}
}
