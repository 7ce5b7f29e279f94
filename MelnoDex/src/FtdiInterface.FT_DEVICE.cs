namespace MelnoDex
{
	/// <summary>
	/// FTDI USB to serial interface.
	/// </summary>
	public partial class FtdiInterface : CommunicationInterface
	{
		/// <summary>
		/// Values follow declaration order from zero, so the order must match the driver's
		/// numbering; inserting or reordering members shifts every later value.
		/// </summary>
		public enum FT_DEVICE :int
		{
			FT_DEVICE_BM,
			FT_DEVICE_AM,
			FT_DEVICE_100AX,
			FT_DEVICE_UNKNOWN,
			FT_DEVICE_2232C,
			FT_DEVICE_232R,
			FT_DEVICE_2232H,
			FT_DEVICE_4232H,
			FT_DEVICE_232H
		};
	}
}
