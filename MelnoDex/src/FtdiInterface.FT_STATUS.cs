/*
 * Status codes returned by the native calls. Any value other than FT_OK is turned into a
 * DeviceCommunicationException that includes its name.
 */
namespace MelnoDex
{
	/// <summary>
	/// FTDI USB to serial interface.
	/// </summary>
	public partial class FtdiInterface : CommunicationInterface
	{
		public enum FT_STATUS :int
		{
			/// <summary>
			/// Values are implicit, starting at 0 in declaration order, so reordering members would
			/// change their meaning.
			/// </summary>
			FT_OK,
			FT_INVALID_HANDLE,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INSUFFICIENT_RESOURCES,
			FT_INVALID_PARAMETER,
			FT_INVALID_BAUD_RATE,
			FT_DEVICE_NOT_OPENED_FOR_ERASE,
			FT_DEVICE_NOT_OPENED_FOR_WRITE,
			FT_FAILED_TO_WRITE_DEVICE,
			FT_EEPROM_READ_FAILED,
			FT_EEPROM_WRITE_FAILED,
			FT_EEPROM_ERASE_FAILED,
			FT_EEPROM_NOT_PRESENT,
			FT_EEPROM_NOT_PROGRAMMED,
			FT_INVALID_ARGS,
			FT_NOT_SUPPORTED,
			FT_OTHER_ERROR,
			FT_DEVICE_LIST_NOT_READY
		};
	}
}
