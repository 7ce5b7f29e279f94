using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelnoDex
{
    /// <summary>
    /// FTDI USB to serial interface.
    /// </summary>
    /// <seealso cref="MelnoDex.CommunicationInterface" />
    public partial class FtdiInterface : CommunicationInterface
    {
        /// <summary>
        /// The driver is loaded at run time, not through static DllImport, so the assembly still
        /// loads and GetDevices returns an empty list when the driver is absent.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Order gives each option its numeric value, as used by the Cbus fields of
        /// FT_PROGRAM_DATA.
        /// </summary>
        public enum FT_232R_CBUS_Options
        {
            TXDEN,
            PWRON,
            RXLED,
            TXLED,
            TXRXLED,
            SLEEP,
            CLK48,
            CLK24,
            CLK12,
            CLK6,
            IOMODE,
            BITBANG_WR,
            BITBANG_RD
        }

        /// <summary>
        /// Order gives each option its numeric value, as used by the CbusH fields of
        /// FT_PROGRAM_DATA.
        /// </summary>
        public enum FT_232H_CBUS_Options
        {
            TRISTATE,
            RXLED,
            TXLED,
            TXRXLED,
            PWREN,
            SLEEP,
            DRIVE_0,
            DRIVE_1,
            IOMODE,
            TXDEN,
            CLK30,
            CLK15,
            CLK7_5
        }

        /// <summary>
        /// Close device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_Close(IntPtr ftHandle);

        /// <summary>
        /// Gets the device list.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_CreateDeviceInfoList(out uint NumDevices);

        /// <summary>
        /// Cycles the port.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_CyclePort(IntPtr ftHandle);

        /// <summary>
        /// Writes program data to the EEPROM.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_EE_Program(IntPtr ftHandle, ref FT_PROGRAM_DATA pData);

        /// <summary>
        /// Reads program data from the EEPROM.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_EE_Read(IntPtr ftHandle, ref FT_PROGRAM_DATA pData);

        /// <summary>
        /// Gets the device list.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_GetDeviceInfoList([In, Out] FT_DEVICE_LIST_INFO_NODE[] pDest, ref uint NumDevices);

        /// <summary>
        /// Queries the device for the value of the Modem Status register.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_GetModemStatus(IntPtr ftHandle, ref uint pModemStatus);

        /// <summary>
        /// Gets the number of bytes available in the receive queue.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_GetQueueStatus(IntPtr ftHandle, ref uint dwRxBytes);

        /// <summary>
        /// Opens device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_OpenEx([MarshalAs(UnmanagedType.LPStr)] string pArg1, uint Flags, ref IntPtr pHandle);

        /// <summary>
        /// Purges the specified file handle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_Purge(IntPtr ftHandle, uint Mask);

        /// <summary>
        /// Reads data from the specified file handle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_Read(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpBytesReturned);

        /// <summary>
        /// Resets the port.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_ResetPort(IntPtr ftHandle);

        /// <summary>
        /// Sets the baud rate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_SetBaudRate(IntPtr ftHandle, uint BaudRate);

        /// <summary>
        /// Sets the special characters for the device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_SetChars(IntPtr ftHandle, byte uEventCh, byte uEventChEn, byte uErrorCh, byte uErrorChEn);

        /// <summary>
        /// Sets the data characteristics for the device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_SetDataCharacteristics(IntPtr ftHandle, byte WordLength, byte StopBits, byte Parity);

        /// <summary>
        /// Sets the flow control for the device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_SetFlowControl(IntPtr ftHandle, UInt16 FlowControl, byte XonChar, byte XoffChar);

        /// <summary>
        /// Sets the latency timer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_SetLatencyTimer(IntPtr ftHandle, byte ucTimer);

        /// <summary>
        /// Sets the read and write timeouts for the device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_SetTimeouts(IntPtr ftHandle, uint ReadTimeout, uint WriteTimeout);

        /// <summary>
        /// Sets the USB request transfer sizes for the device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_SetUSBParameters(IntPtr ftHandle, uint ulInTransferSize, uint ulOutTransferSize);

        /// <summary>
        /// Writes data to the specified file handle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT_STATUS dFT_Write(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpBytesWritten);

        /// <summary>
        /// Status of the last driver call; it is shared by all members, so this class is not meant
        /// for concurrent use.
        /// </summary>
        FT_STATUS ftStatus;
        /// <summary>
        /// Byte count from the last FT_Read or FT_Write, compared against the requested count.
        /// </summary>
        uint numBytes;
        IntPtr ftHandle;
        string serialNo;

        /// <summary>
        /// Nonzero exactly while the driver library is loaded; every member uses it as the "open"
        /// flag, so it must be reset to zero whenever the library is freed.
        /// </summary>
        IntPtr ftlib = IntPtr.Zero;
        dFT_OpenEx FT_OpenEx;
        dFT_SetUSBParameters FT_SetUSBParameters;
        dFT_Close FT_Close;
        dFT_SetTimeouts FT_SetTimeouts;
        dFT_SetBaudRate FT_SetBaudRate;
        dFT_SetFlowControl FT_SetFlowControl;
        dFT_SetDataCharacteristics FT_SetDataCharacteristics;
        dFT_Purge FT_Purge;
        dFT_Read FT_Read;
        dFT_Write FT_Write;
        dFT_GetModemStatus FT_GetModemStatus;
        dFT_GetQueueStatus FT_GetQueueStatus;
        dFT_EE_Program FT_EE_Program;
        dFT_EE_Read FT_EE_Read;
        dFT_CyclePort FT_CyclePort;
        dFT_ResetPort FT_ResetPort;
        dFT_SetLatencyTimer FT_SetLatencyTimer;
        dFT_SetChars FT_SetChars;

        /// <summary>
        /// Stored even while closed; Open reapplies it through the BaudRate setter.
        /// </summary>
        int baudRate = 9600;

        /// <summary>
        /// Last event-character state sent to the device; Open resets the device to false, so the
        /// setter will not skip a later change.
        /// </summary>
        bool eventCharLF;

        /// <summary>
        /// Initializes a new instance of the <see cref="FtdiInterface"/> class.
        /// </summary>
        /// <param name="serialNo">The serial no.</param>
        public FtdiInterface(string serialNo)
        {
            this.serialNo = serialNo;
        }

        /// <summary>
        /// Gets or sets the baud rate.
        /// </summary>
        /// <value>The baud rate.</value>
        /// <exception cref="MelnoDex.DeviceCommunicationException">Failed to set Baud rate.</exception>
        public int BaudRate
        {
            get
            {
                return baudRate;
            }
            set
            {
                // The value is saved first, so a closed interface keeps it for the next Open; if
                // the driver rejects it, the stored value stays changed.
                baudRate = value;
                if (ftlib != IntPtr.Zero)
                {
                    ftStatus = FT_SetBaudRate(ftHandle, (uint)baudRate);
                    if (ftStatus != FT_STATUS.FT_OK)
                        throw new DeviceCommunicationException("Failed to set Baud rate (error " + ftStatus.ToString() + ").");
                }
            }
        }

        /// <summary>
        /// Opens device.
        /// </summary>
        /// <exception cref="MelnoDex.DeviceCommunicationException">
        /// Cannot open device.
        /// or
        /// Cannot open FTDI device.
        /// or
        /// Failed to set transfer size.
        /// or
        /// Failed to set data characteristics.
        /// or
        /// Failed to set flow control.
        /// or
        /// Failed to set timeouts.
        /// </exception>
        public override void Open()
        {
            // When already open, loading and opening are skipped and only the configuration below
            // is reapplied to the existing handle.
            if (!IsOpen)
            {
                ftlib = LoadLibrary("FTD2XX.dll");
                if (ftlib == IntPtr.Zero)
                    throw new DeviceCommunicationException("FTDI driver not installed.");

                // A missing export gives a zero pointer, which makes GetDelegateForFunctionPointer
                // throw; the catch turns that into a single "wrong library" error and frees the
                // library.
                try
                {
                    IntPtr pfnOpen = GetProcAddress(ftlib, "FT_OpenEx");
                    FT_OpenEx = (dFT_OpenEx)Marshal.GetDelegateForFunctionPointer(pfnOpen, typeof(dFT_OpenEx));
                    IntPtr pfnSto = GetProcAddress(ftlib, "FT_SetUSBParameters");
                    FT_SetUSBParameters = (dFT_SetUSBParameters)Marshal.GetDelegateForFunctionPointer(pfnSto, typeof(dFT_SetUSBParameters));
                    IntPtr pfnClose = GetProcAddress(ftlib, "FT_Close");
                    FT_Close = (dFT_Close)Marshal.GetDelegateForFunctionPointer(pfnClose, typeof(dFT_Close));
                    IntPtr pfnSet = GetProcAddress(ftlib, "FT_SetTimeouts");
                    FT_SetTimeouts = (dFT_SetTimeouts)Marshal.GetDelegateForFunctionPointer(pfnSet, typeof(dFT_SetTimeouts));
                    IntPtr pfnBaud = GetProcAddress(ftlib, "FT_SetBaudRate");
                    FT_SetBaudRate = (dFT_SetBaudRate)Marshal.GetDelegateForFunctionPointer(pfnBaud, typeof(dFT_SetBaudRate));
                    IntPtr pfnFlow = GetProcAddress(ftlib, "FT_SetFlowControl");
                    FT_SetFlowControl = (dFT_SetFlowControl)Marshal.GetDelegateForFunctionPointer(pfnFlow, typeof(dFT_SetFlowControl));
                    IntPtr pfnData = GetProcAddress(ftlib, "FT_SetDataCharacteristics");
                    FT_SetDataCharacteristics = (dFT_SetDataCharacteristics)Marshal.GetDelegateForFunctionPointer(pfnData, typeof(dFT_SetDataCharacteristics));
                    IntPtr pfnPurge = GetProcAddress(ftlib, "FT_Purge");
                    FT_Purge = (dFT_Purge)Marshal.GetDelegateForFunctionPointer(pfnPurge, typeof(dFT_Purge));
                    IntPtr pfnRead = GetProcAddress(ftlib, "FT_Read");
                    FT_Read = (dFT_Read)Marshal.GetDelegateForFunctionPointer(pfnRead, typeof(dFT_Read));
                    IntPtr pfnWrite = GetProcAddress(ftlib, "FT_Write");
                    FT_Write = (dFT_Write)Marshal.GetDelegateForFunctionPointer(pfnWrite, typeof(dFT_Write));
                    IntPtr pfnModem = GetProcAddress(ftlib, "FT_GetModemStatus");
                    FT_GetModemStatus = (dFT_GetModemStatus)Marshal.GetDelegateForFunctionPointer(pfnModem, typeof(dFT_GetModemStatus));
                    IntPtr pfnQueue = GetProcAddress(ftlib, "FT_GetQueueStatus");
                    FT_GetQueueStatus = (dFT_GetQueueStatus)Marshal.GetDelegateForFunctionPointer(pfnQueue, typeof(dFT_GetQueueStatus));
                    IntPtr pfnProgram = GetProcAddress(ftlib, "FT_EE_Program");
                    FT_EE_Program = (dFT_EE_Program)Marshal.GetDelegateForFunctionPointer(pfnProgram, typeof(dFT_EE_Program));
                    IntPtr pfnEepromRead = GetProcAddress(ftlib, "FT_EE_Read");
                    FT_EE_Read = (dFT_EE_Read)Marshal.GetDelegateForFunctionPointer(pfnEepromRead, typeof(dFT_EE_Read));
                    IntPtr pfnCyclePort = GetProcAddress(ftlib, "FT_CyclePort");
                    FT_CyclePort = (dFT_CyclePort)Marshal.GetDelegateForFunctionPointer(pfnCyclePort, typeof(dFT_CyclePort));
                    IntPtr pfnReset = GetProcAddress(ftlib, "FT_ResetPort");
                    FT_ResetPort = (dFT_ResetPort)Marshal.GetDelegateForFunctionPointer(pfnReset, typeof(dFT_ResetPort));
                    IntPtr pfnLatency = GetProcAddress(ftlib, "FT_SetLatencyTimer");
                    FT_SetLatencyTimer = (dFT_SetLatencyTimer)Marshal.GetDelegateForFunctionPointer(pfnLatency, typeof(dFT_SetLatencyTimer));
                    IntPtr pfnChars = GetProcAddress(ftlib, "FT_SetChars");
                    FT_SetChars = (dFT_SetChars)Marshal.GetDelegateForFunctionPointer(pfnChars, typeof(dFT_SetChars));
                }
                catch
                {
                    FreeLibrary(ftlib);
                    ftlib = IntPtr.Zero;
                    throw new DeviceCommunicationException("Wrong FTDI library found. Please reinstall the software.");
                }

                // Flag 1 makes the driver open by serial number, so the serial number given to the
                // constructor selects the device.
                ftStatus = FT_OpenEx(serialNo, 1, ref ftHandle);
                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FreeLibrary(ftlib);
                    ftlib = IntPtr.Zero;
                    throw new DeviceCommunicationException("Failed to open device (error " + ftStatus.ToString() + ").");
                }
            }

            try
            {
                // Requests USB transfer sizes of 8192 bytes in and 4096 bytes out.
                ftStatus = FT_SetUSBParameters(ftHandle, 0x2000, 0x1000);
                if (ftStatus != FT_STATUS.FT_OK)
                    throw new DeviceCommunicationException("Failed to set transfer size (error " + ftStatus.ToString() + ").");

                // Runs the setter, which pushes the stored rate to the device now that ftlib is
                // set.
                BaudRate = baudRate;

                // 8 data bits, one stop bit, no parity.
                ftStatus = FT_SetDataCharacteristics(ftHandle, 8, 0, 0);
                if (ftStatus != FT_STATUS.FT_OK)
                    throw new DeviceCommunicationException("Failed to set data characteristics (error " + ftStatus.ToString() + ").");

                // Flow control off; 17 and 19 are supplied as XON and XOFF characters.
                ftStatus = FT_SetFlowControl(ftHandle, 0, 17, 19);
                if (ftStatus != FT_STATUS.FT_OK)
                    throw new DeviceCommunicationException("Failed to set flow control (error " + ftStatus.ToString() + ").");

                // The inherited timeout is applied to both read and write.
                ftStatus = FT_SetTimeouts(ftHandle, (uint)timeout, (uint)timeout);
                if (ftStatus != FT_STATUS.FT_OK)
                    throw new DeviceCommunicationException("Failed to set timeouts (error " + ftStatus.ToString() + ").");

                // The backing field starts as false, so this assignment changes nothing unless the
                // field already holds true, as when Open is called again on an open interface.
                EventCharLF = false;

                Purge();
                // Short pause after purging before the port is used.
                Thread.Sleep(10);
            }
            catch
            {
                // Any configuration failure closes the handle and unloads the library, leaving the
                // object closed so Open can be retried.
                FT_Close(ftHandle);
                FreeLibrary(ftlib);
                ftlib = IntPtr.Zero;
                throw;
            }

            // IsOpen queries the modem status, which confirms the handle works and closes
            // everything if it does not.
            if (!IsOpen)
                throw new DeviceCommunicationException("Cannot open FTDI device.");
        }

        /// <summary>
        /// Closes this <see cref="FtdiInterface" />.
        /// </summary>
        public override void Close()
        {
            // Safe to call repeatedly; it does nothing once the library is unloaded.
            if (ftlib != IntPtr.Zero)
            {
                FT_Close(ftHandle);
                FreeLibrary(ftlib);
                ftlib = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is open.
        /// </summary>
        /// <value><c>true</c> if this instance is open; otherwise, <c>false</c>.</value>
        public override bool IsOpen
        {
            get
            {
                // This getter has side effects: it calls the device and, on any failure, closes
                // the handle and unloads the library.
                if (ftlib == IntPtr.Zero)
                    return false;
                uint modemstat = 0;
                // Modem status is read only as a check that the device still answers, for example
                // after being unplugged.
                ftStatus = FT_GetModemStatus(ftHandle, ref modemstat);
                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FT_Close(ftHandle);
                    FreeLibrary(ftlib);
                    ftlib = IntPtr.Zero;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Gets the number of bytes to read.
        /// </summary>
        /// <value>The bytes to read.</value>
        /// <exception cref="MelnoDex.DeviceCommunicationException">
        /// FTDI communication is closed.
        /// or
        /// Failed to get number of bytes to read.
        /// </exception>
        public override int BytesToRead
        {
            get
            {
                // Throws when closed, unlike IsOpen, which returns false.
                if (ftlib == IntPtr.Zero)
                    throw new DeviceCommunicationException("FTDI communication is closed.");
                uint qty = 0;
                ftStatus = FT_GetQueueStatus(ftHandle, ref qty);
                if (ftStatus != FT_STATUS.FT_OK)
                {
                    throw new DeviceCommunicationException("Failed to get number of bytes to read (error " + ftStatus.ToString() + ").");
                }
                return (Int32)qty;
            }
        }

        /// <summary>
        /// Reads the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="count">The count.</param>
        /// <exception cref="MelnoDex.DeviceCommunicationException">
        /// FTDI communication is closed.
        /// or
        /// Failed to read from device.
        /// or
        /// Timeout while reading from FTDI device.
        /// </exception>
        public override int Read(byte[] buffer, int count)
        {
            if (ftlib == IntPtr.Zero)
                throw new DeviceCommunicationException("FTDI communication is closed.");
            // Blocks until count bytes arrive or the read timeout set in Open expires.
            ftStatus = FT_Read(ftHandle, buffer, (uint)count, ref numBytes);
            if (ftStatus != FT_STATUS.FT_OK)
                throw new DeviceCommunicationException("Failed to read from device (error " + ftStatus.ToString() + ").");
            // A short read is treated as a timeout and thrown, so a normal return always equals
            // count; the bytes already received are left in buffer.
            if (numBytes != count)
                throw new DeviceCommunicationException("Timeout while reading from FTDI device (" + numBytes.ToString() + " of " + count.ToString() + " bytes read).");

            return (int)numBytes;
        }

        /// <summary>
        /// Writes the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="count">The count.</param>
        /// <exception cref="MelnoDex.DeviceCommunicationException">
        /// FTDI communication is closed.
        /// or
        /// Failed to write to device.
        /// or
        /// Timeout while writing to FTDI device..
        /// </exception>
        public override void Write(byte[] buffer, int count)
        {
            if (ftlib == IntPtr.Zero)
                throw new DeviceCommunicationException("FTDI communication is closed.");
            // The count is not checked against buffer length; it must not exceed it.
            ftStatus = FT_Write(ftHandle, buffer, (uint)count, ref numBytes);
            if (ftStatus != FT_STATUS.FT_OK)
                throw new DeviceCommunicationException("Failed to write to device (error " + ftStatus.ToString() + ").");
            // A partial write is reported as a timeout because the write timeout from Open stops
            // the call early.
            if (numBytes != count)
                throw new DeviceCommunicationException("Timeout while writing to FTDI device (" + numBytes.ToString() + " of " + count.ToString() + " bytes written).");
        }

        /// <summary>
        /// Purges input and output buffers.
        /// </summary>
        public override void Purge()
        {
            // Mask 3 clears both the receive and transmit buffers; the call does nothing when
            // closed, and its status is ignored.
            if (ftlib != IntPtr.Zero)
                FT_Purge(ftHandle, 3);
        }

        /// <summary>
        /// Resets the port.
        /// </summary>
        /// <exception cref="MelnoDex.DeviceCommunicationException">
        /// FTDI communication is closed.
        /// or
        /// Failed to reset port
        /// </exception>
        public void ResetPort()
        {
            if (ftlib == IntPtr.Zero)
                throw new DeviceCommunicationException("FTDI communication is closed.");
            ftStatus = FT_ResetPort(ftHandle);
            if (ftStatus != FT_STATUS.FT_OK)
                throw new DeviceCommunicationException("Failed to reset port (error " + ftStatus.ToString() + ")");
        }

        /// <summary>
        ///  Sends a reset command to the port and if it does an USB disconnect/reconnect.
        /// </summary>
        /// <exception cref="MelnoDex.DeviceCommunicationException">
        ///  FTDI communication is closed.
        ///  or
        ///  Failed to cycle port
        /// </exception>
        public void DisconnectReconnectClose()
        {
            if (ftlib == IntPtr.Zero)
                throw new DeviceCommunicationException("FTDI communication is closed.");
            // After a cycle the device drops off the bus and re-enumerates, so the handle is
            // closed at once rather than reused.
            ftStatus = FT_CyclePort(ftHandle);
            if (ftStatus != FT_STATUS.FT_OK)
                throw new DeviceCommunicationException("Failed to cycle port (error " + ftStatus.ToString() + ")");
            Close();
            // Gives the device 200 ms to reappear before a caller tries to open it again.
            Thread.Sleep(200);
        }

        /// <summary>
        /// Gets or sets a value indicating whether end-of-record event character should be sent.
        /// </summary>
        /// <value>
        ///   <c>true</c> if end-of-record (LF) should be sent; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="MelnoDex.DeviceCommunicationException">Failed to set event character</exception>
        public bool EventCharLF
        {
            get { return eventCharLF; }
            set
            {
                // Skipping an unchanged value avoids a driver call; it also means this setter can
                // be called while closed only when the value does not change, since there is no
                // ftlib check.
                if (value == eventCharLF)
                    return;
                // The event character is 10 (LF); the second argument enables or disables it, and
                // the error character stays disabled.
                if (value)
                    ftStatus = FT_SetChars(ftHandle, 10, 1, 0, 0);
                else
                    ftStatus = FT_SetChars(ftHandle, 10, 0, 0, 0);
                if (ftStatus != FT_STATUS.FT_OK)
                    throw new DeviceCommunicationException("Failed to set event character (error " + ftStatus.ToString() + ").");
                // Stored only after the driver accepts it, so the field never records a state the
                // device rejected.
                eventCharLF = value;
            }
        }
    }
}
