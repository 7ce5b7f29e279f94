using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MelnoDex
{
	/// <summary>
	/// Represents a connection to one USB device through the WinUSB driver, with one bulk pipe in
	/// each direction.
	/// </summary>
	public class WinUsbInterface : CommunicationInterface
	{
		private string devicePath;
		private IntPtr fileHandle = new IntPtr(-1);
		private IntPtr interfaceHandle;
		private string manufacturer = "";
		private string product = "";
		private string serialNumber = "";
		private int packetSize = 64;
		private byte readPipe = 0x81;
		private byte writePipe = 0x01;

		/// <summary>
		/// Lists the device paths of the present device interfaces of the given class.
		/// </summary>
		/// <param name="VendorProductID">A filter like "Vid_276E&amp;Pid_90CD", compared without case to the path, or null for all devices.</param>
		/// <param name="InterfaceClassGuid">The device interface class.</param>
		public static string[] GetUsbDevicePaths(string VendorProductID, Guid InterfaceClassGuid)
		{
			List<string> paths = new List<string>();
			IntPtr deviceInfoSet = Win32.SetupDiGetClassDevs(ref InterfaceClassGuid, IntPtr.Zero, IntPtr.Zero, Win32.DIGCF_PRESENT | Win32.DIGCF_DEVICEINTERFACE);
			if (deviceInfoSet == new IntPtr(-1))
			{
				return paths.ToArray();
			}
			try
			{
				Win32.SP_DEVICE_INTERFACE_DATA interfaceData = new Win32.SP_DEVICE_INTERFACE_DATA();
				interfaceData.cbSize = Marshal.SizeOf(typeof(Win32.SP_DEVICE_INTERFACE_DATA));
				for (uint index = 0; Win32.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref InterfaceClassGuid, index, ref interfaceData); index++)
				{
					// The first call only asks for the size of the detail structure.
					UInt32 requiredSize;
					Win32.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);
					IntPtr detail = Marshal.AllocHGlobal((int)requiredSize);
					try
					{
						// cbSize is the size of the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA.
						Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize);
						if (!Win32.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, requiredSize, out requiredSize, IntPtr.Zero))
						{
							continue;
						}
						string path = Marshal.PtrToStringAuto(IntPtr.Add(detail, 4));
						if (VendorProductID == null || path.IndexOf(VendorProductID, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							paths.Add(path);
						}
					}
					finally
					{
						Marshal.FreeHGlobal(detail);
					}
				}
			}
			finally
			{
				Win32.SetupDiDestroyDeviceInfoList(deviceInfoSet);
			}
			return paths.ToArray();
		}

		/// <summary>
		/// Opens the device only briefly, to read its string descriptors, pipes and packet size,
		/// and releases both handles before returning. Any failure leaves the defaults in place.
		/// </summary>
		/// <param name="DevicePath">A path returned by GetUsbDevicePaths.</param>
		public WinUsbInterface(string DevicePath)
		{
			devicePath = DevicePath;
			fileHandle = Win32.CreateFile(devicePath, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
			if (Marshal.GetLastWin32Error() != 0)
			{
				return;
			}
			try
			{
				if (!Win32.WinUsb_Initialize(fileHandle, out interfaceHandle))
				{
					return;
				}
				try
				{
					Win32.USB_DEVICE_DESCRIPTOR d;
					UInt32 bytes;
					UInt32 size = (uint)Marshal.SizeOf(typeof(Win32.USB_DEVICE_DESCRIPTOR));
					if (!Win32.WinUsb_GetDescriptor(interfaceHandle, Win32.USB_DEVICE_DESCRIPTOR_TYPE, 0, 0, out d, size, out bytes) || bytes != size)
					{
						return;
					}
					if (d.iManufacturer > 0)
					{
						manufacturer = GetStringDescriptor(d.iManufacturer);
					}
					if (d.iProduct > 0)
					{
						product = GetStringDescriptor(d.iProduct);
					}
					if (d.iSerialNumber > 0)
					{
						serialNumber = GetStringDescriptor(d.iSerialNumber);
					}
					// Bit 0x80 of the pipe ID marks the pipe from device to host.
					Win32.WINUSB_PIPE_INFORMATION pipe;
					for (byte index = 0; Win32.WinUsb_QueryPipe(interfaceHandle, 0, index, out pipe); index++)
					{
						if ((pipe.PipeId & 0x80) != 0) readPipe = pipe.PipeId;
						else writePipe = pipe.PipeId;
						packetSize = pipe.MaximumPacketSize;
					}
				}
				finally
				{
					Win32.WinUsb_Free(interfaceHandle);
				}
			}
			finally
			{
				Win32.CloseHandle(fileHandle);
			}
		}

		private string GetStringDescriptor(byte index)
		{
			byte[] buffer = new byte[256];
			UInt32 bytes;
			if (!Win32.WinUsb_GetDescriptor(interfaceHandle, Win32.USB_STRING_DESCRIPTOR_TYPE, index, 0, buffer, (uint)buffer.Length, out bytes) || buffer[0] <= 2)
			{
				return "";
			}
			// Byte 0 is the total descriptor length; the UTF-16 text follows the 2-byte header.
			return Encoding.Unicode.GetString(buffer, 2, buffer[0] - 2);
		}

		/// <summary>
		/// Gets the manufacturer string of the device.
		/// </summary>
		public string Manufacturer => manufacturer;

		/// <summary>
		/// Gets the product string of the device.
		/// </summary>
		public string Product => product;

		/// <summary>
		/// Gets the serial number string of the device.
		/// </summary>
		public string SerialNumber => serialNumber;

		/// <summary>
		/// Gets the maximum packet size of the bulk pipes in bytes.
		/// </summary>
		public int PacketSize => packetSize;

		/// <summary>
		/// Opens the connection to the device.
		/// </summary>
		public override void Open()
		{
			fileHandle = Win32.CreateFile(devicePath, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
			if (Marshal.GetLastWin32Error() != 0)
			{
				if (Marshal.GetLastWin32Error() == 2) //if device is not found
				{
					throw new DeviceNotFoundException("Device not found.");
				}
				throw new DeviceCommunicationException("Error " + Win32Error.ErrorString() + " while opening USB device.");
			}
			if (!Win32.WinUsb_Initialize(fileHandle, out interfaceHandle))
			{
				throw new DeviceCommunicationException("Cannot initialize WinUSB.");
			}
			UInt32 to = (uint)timeout;
			if (!Win32.WinUsb_SetPipePolicy(interfaceHandle, writePipe, Win32.PIPE_TRANSFER_TIMEOUT, 4, ref to) ||
				!Win32.WinUsb_SetPipePolicy(interfaceHandle, readPipe, Win32.PIPE_TRANSFER_TIMEOUT, 4, ref to))
			{
				throw new DeviceCommunicationException("Cannot set USB timeout.");
			}
			isOpen = true;
		}

		/// <summary>
		/// Closes the connection to the device.
		/// </summary>
		public override void Close()
		{
			if (isOpen)
			{
				Win32.WinUsb_Free(interfaceHandle);
				Win32.CloseHandle(fileHandle);
				isOpen = false;
			}
		}

		/// <summary>
		/// Reads exactly maxLength bytes from the device.
		/// </summary>
		public override int Read(byte[] buffer, int maxLength)
		{
			if (!isOpen)
			{
				throw new InvalidOperationException("USB connection is closed.");
			}
			UInt32 received;
			if (!Win32.WinUsb_ReadPipe(interfaceHandle, readPipe, buffer, (uint)maxLength, out received, IntPtr.Zero))
			{
				throw new DeviceCommunicationException("Device read failed (" + Win32Error.ErrorString() + ").");
			}
			if (received != maxLength)
			{
				throw new DeviceCommunicationException("No enough bytes received (" + received.ToString() + " instead of " + maxLength.ToString() + ").");
			}
			return (int)received;
		}

		/// <summary>
		/// Writes length bytes to the device.
		/// </summary>
		public override void Write(byte[] buffer, int length)
		{
			if (!isOpen)
			{
				throw new InvalidOperationException("USB connection is closed.");
			}
			UInt32 sent;
			if (!Win32.WinUsb_WritePipe(interfaceHandle, writePipe, buffer, (uint)length, out sent, IntPtr.Zero) || sent != length)
			{
				throw new DeviceCommunicationException("Device write failed (" + Win32Error.ErrorString() + ").");
			}
		}

		/// <summary>
		/// Discards data the device has sent but nobody has read.
		/// </summary>
		public override void Purge()
		{
			if (!isOpen)
			{
				throw new InvalidOperationException("USB connection is closed.");
			}
			Win32.WinUsb_FlushPipe(interfaceHandle, readPipe);
		}
	}
}
