using System;
using System.Runtime.InteropServices;

namespace MelnoDex.Tests
{
	/// <summary>
	/// The test-only control of the stand-in host in stubs/: attaches and detaches its devices
	/// ("qstick", "renvora", "laser") and picks their firmware.
	/// </summary>
	internal static class StandIns
	{
		[DllImport("libmelnodexstub")]
		private static extern int StubSetDevice(string name, int attached, string version, string option);

		/// <summary>
		/// Attaches the device with the given firmware version and option (Qstick: model ID, laser: feature string).
		/// </summary>
		internal static void Attach(string name, string version = null, string option = null)
		{
			if (StubSetDevice(name, 1, version, option) != 0) throw new ArgumentException("Unknown stand-in device " + name);
		}

		internal static void Detach(string name)
		{
			StubSetDevice(name, 0, null, null);
		}
	}
}
