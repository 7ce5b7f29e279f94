/*
 * Lists attached FTDI devices by loading FTD2XX.dll at run time, binding FT_CreateDeviceInfoList
 * and FT_GetDeviceInfoList as delegates, and filling an array of device nodes. If the library or
 * either export is missing, an empty array comes back instead of an exception, and the library is
 * freed on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelnoDex
{
	/// <summary>
	/// FTDI USB to serial interface.
	/// </summary>
	public partial class FtdiInterface : CommunicationInterface
	{
	    [Serializable]
		public struct FT_DEVICE_LIST_INFO_NODE
		{
			public uint Flags;
			public FT_DEVICE Type;
			public uint ID;
			public uint LocId;
			/// <summary>
			/// The fixed sizes of 16 and 64 characters keep each element's layout in line with the
			/// native node array that FT_GetDeviceInfoList fills.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr,SizeConst=16)]
			public string SerialNumber;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string Description;
			public IntPtr ftHandle;
		};

		/// <summary>
		/// Gets the device list.
		/// </summary>
		/// <exception cref="MelnoDex.DeviceCommunicationException">
		/// Failed to get number of devices.
		/// or
		/// Failed to get device list.
		/// </exception>
		public static FT_DEVICE_LIST_INFO_NODE[] GetDevices()
		{
			uint numdevs = 0;
			FT_STATUS ftStatusObj;
			IntPtr ftlibObj = LoadLibrary("FTD2XX.dll");

			if (ftlibObj == IntPtr.Zero)
				return new FT_DEVICE_LIST_INFO_NODE[0];

			try
			{
				IntPtr pfcl = GetProcAddress(ftlibObj, "FT_CreateDeviceInfoList");
				if (pfcl == IntPtr.Zero)
					return new FT_DEVICE_LIST_INFO_NODE[0];

				dFT_CreateDeviceInfoList FT_CreateDeviceInfoList = (dFT_CreateDeviceInfoList)Marshal.GetDelegateForFunctionPointer(pfcl, typeof(dFT_CreateDeviceInfoList));
				
				IntPtr pgdil = GetProcAddress(ftlibObj, "FT_GetDeviceInfoList");
				if (pgdil == IntPtr.Zero)
					return new FT_DEVICE_LIST_INFO_NODE[0];

				dFT_GetDeviceInfoList FT_GetDeviceInfoList = (dFT_GetDeviceInfoList)Marshal.GetDelegateForFunctionPointer(pgdil, typeof(dFT_GetDeviceInfoList));

				FT_DEVICE_LIST_INFO_NODE[] devicesObj = null;

				// Up to ten passes. A pass ends the loop once the first node's ID is non-zero;
				// otherwise it sleeps 150 ms and re-queries the count. If all ten passes fail, the
				// last list is returned as it is.
				for (int ctr = 0; ctr < 10; ctr++)
				{
					ftStatusObj = FT_CreateDeviceInfoList(out numdevs);
					if (ftStatusObj != FT_STATUS.FT_OK)
						throw new DeviceCommunicationException("Failed to get number of devices (error " + ftStatusObj.ToString() + ").");

					devicesObj = new FT_DEVICE_LIST_INFO_NODE[(Int32)numdevs];

					if (numdevs > 0)
					{
						ftStatusObj = FT_GetDeviceInfoList(devicesObj, ref numdevs);
						if (ftStatusObj != FT_STATUS.FT_OK)
							throw new DeviceCommunicationException("Failed to get device list (error " + ftStatusObj.ToString() + ").");

						if (devicesObj[0].ID != 0)
							break;
						else
							Thread.Sleep(150);
					}
				}
				return devicesObj;
			}
			finally
			{
				// This also runs after the early empty-array returns and after any thrown
				// exception.
				FreeLibrary(ftlibObj);
			}
		}
	}
}
