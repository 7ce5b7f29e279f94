/*
 * Drives the bridge chip over WinUSB as a CommunicationInterface. The constructor opens the device
 * only long enough to read its manufacturer, product and serial strings and the packet size of
 * pipe 0, then releases it. Open reopens the device, sets pipe policies, configures the chip with
 * vendor control transfers and purges. Reads strip the 2-byte status header at the start of every
 * packet and undo the escape coding; writes apply that coding and send packet-sized chunks. The
 * EEPROM is read and written one word per control transfer through FT232H_EepromStructure.
 * packetBuffer is shared by reads, writes and Purge, so these must not run concurrently.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelnoDex
{
    public class FtdiWinUsbInterface : CommunicationInterface
    {
        private string devicePath;
        /// <summary>
        /// Valid only between WinUsb_Initialize and WinUsb_Free, that is, inside the constructor or
        /// while isOpen is true.
        /// </summary>
        private IntPtr interfaceHandle;
        private string manufacturer = "";
        private string product = "";
        private string serialNumber = "";
        private int baudRate = 3000000;
        private IntPtr fileHandle = new IntPtr(-1);
        const UInt16 latencyTimer = 250;
        const byte CHAR_XON = 0x11;
        const byte CHAR_XOFF = 0x13;
        const byte CHAR_LF = 0x0A;
        const byte CHAR_CR = 0x0D;
        const byte CHAR_ESCAPE = 0x12;
        // Vendor request numbers of the bridge chip
        const byte FTDI_SIO_RESET = 0;
        const byte FTDI_SIO_SET_FLOW_CTRL = 2;
        const byte FTDI_SIO_SET_BAUD_RATE = 3;
        const byte FTDI_SIO_SET_DATA = 4;
        const byte FTDI_SIO_SET_LATENCY_TIMER = 9;
        const byte FTDI_SIO_READ_EEPROM = 0x90;
        const byte FTDI_SIO_WRITE_EEPROM = 0x91;
        const byte FTDI_SIO_ERASE_EEPROM = 0x92;
        // Value of FTDI_SIO_RESET that resets the serial engine
        const UInt16 FTDI_SIO_RESET_SIO = 0;
        /// <summary>
        /// Endpoint addresses: bit 7 set marks 0x81 as the IN endpoint; 0x02 is OUT.
        /// </summary>
        private byte readPipe = 0x81;
        private byte writePipe = 0x02;
        /// <summary>
        /// Bytes per USB packet; each packet from the chip begins with 2 status bytes. Stays 64
        /// unless the constructor's pipe query succeeds.
        /// </summary>
        private int packetSize = 64;
        /// <summary>
        /// ReadData grows this buffer when a request needs more room; it never shrinks.
        /// </summary>
        byte[] packetBuffer = new byte[512];
        /// <summary>
        /// Holds 272 bytes. ReadLine treats a completely filled buffer as a line that is too long.
        /// </summary>
        byte[] lineBuffer = new byte[16 + 256];
        private bool softwareFlowControl = true;

        /// <summary>
        /// Any failure here returns quietly, leaving the strings empty and packetSize at 64; Open
        /// reports its own errors later. Both handles are released in the finally blocks, so no I/O
        /// is possible until Open is called.
        /// </summary>
        public FtdiWinUsbInterface(string DevicePath)
        {
            devicePath = DevicePath;
            timeout = 400;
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
                    // Descriptor type 1 is the USB device descriptor. Its string index fields are
                    // 0 when the device has no such string, which the checks below skip.
                    if (!Win32.WinUsb_GetDescriptor(interfaceHandle, 1, 0, 0, out d, size, out bytes))
                    {
                        return;
                    }
                    if (bytes != size)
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
                    Win32.WINUSB_PIPE_INFORMATION pipeinformation;
                    if (!Win32.WinUsb_QueryPipe(interfaceHandle, 0, 0, out pipeinformation))
                    {
                        return;
                    }
                    this.packetSize = pipeinformation.MaximumPacketSize;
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

        public string Manufacturer
        {
            get
            {
                return manufacturer;
            }
        }
        public string Product
        {
            get
            {
                return product;
            }
        }
        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
        }

        public int BaudRate
        {
            get
            {
                return baudRate;
            }
            set
            {
                this.baudRate = value;
            }
        }

        /// <summary>
        /// Works only while interfaceHandle is initialized. Requests a string descriptor (type 3)
        /// and decodes the UTF-16LE text after the 2-byte header, using bLength from buffer[0]. For
        /// example, bLength 10 gives 8 bytes, or 4 characters. A bLength of 2 or less, or a failed
        /// request, returns an empty string.
        /// </summary>
        public string GetStringDescriptor(byte index)
        {
            byte[] buffer = new byte[256];
            UInt32 bytes;
            if (!Win32.WinUsb_GetDescriptor(interfaceHandle, 3, index, 0, buffer, (uint)buffer.Length, out bytes))
            {
                return "";
            }
            if (buffer[0] <= 2)
            {
                return "";
            }
            return new String(Encoding.Unicode.GetChars(buffer, 2, buffer[0] - 2));
        }

        /// <summary>
        /// Failures before isOpen is set throw directly. After that point, the catch closes the
        /// handles before rethrowing.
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
                else
                {
                    throw new DeviceCommunicationException("Error " + Win32Error.ErrorString() + " while opening USB device.");
                }
            }
            if (!Win32.WinUsb_Initialize(fileHandle, out interfaceHandle))
            {
                throw new DeviceCommunicationException("Cannot initialize WinUSB.");
            }
            // The timeout from the base class, set to 400 by the constructor, is applied to both
            // pipes. ReadData adds its own 4-second overall limit on top.
            UInt32 to = (uint)timeout;
            if (!Win32.WinUsb_SetPipePolicy(interfaceHandle, writePipe, 3, 4, ref to))
            {
                throw new DeviceCommunicationException("Cannot set USB write timeout.");
            }
            if (!Win32.WinUsb_SetPipePolicy(interfaceHandle, readPipe, 3, 4, ref to))
            {
                throw new DeviceCommunicationException("Cannot set USB read timeout.");
            }
            Byte T = 1;
            if (!Win32.WinUsb_SetPipePolicy(interfaceHandle, readPipe, 5, 4, ref T))
            {
                throw new DeviceCommunicationException("Cannot set USB parameters.");
            }
            if (!Win32.WinUsb_SetPipePolicy(interfaceHandle, readPipe, 6, 4, ref T))
            {
                throw new DeviceCommunicationException("Cannot set USB parameters.");
            }
            // Set before the configuration transfers because the SoftwareFlowControl setter and
            // Purge only act on the device when isOpen is true. It also lets Close in the catch
            // release the handles.
            isOpen = true;
            try
            {
                //Set baud rate
                if (this.baudRate == 3000000)
                {
                    // Only these three rates have a divisor value here; any other baudRate throws,
                    // and the catch closes the device.
                    ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_BAUD_RATE, 0x4, 0x200);
                }
                else if (this.baudRate == 115200)
                {
                    ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_BAUD_RATE, 0xC068, 0x200);
                }
                else if (this.baudRate == 57600)
                {
                    ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_BAUD_RATE, 0x80D0, 0x200);
                }
                else
                {
                    throw new InvalidOperationException("Only baud rates 3000000, 115200 and 57600 supported.");
                }
                ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_DATA, 8, 0);
                //Apply latency settings
                ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_LATENCY_TIMER, latencyTimer, 0);
                //Enable or disable software flow control
                SoftwareFlowControl = softwareFlowControl;
                ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, 6, 266, 0);
                // Runs after all settings, so the first read starts with empty buffers on both
                // sides.
                Purge();
            }
            catch
            {
                Close();
                throw;
            }
        }
        /// <summary>
        /// Sends a vendor request with no data stage. Any failure becomes a
        /// DeviceCommunicationException carrying the Win32 error text.
        /// </summary>
        private void ControlTransfer(byte RequestType, byte Request, UInt16 Value, UInt16 Index)
        {
            Win32.WINUSB_SETUP_PACKET packet = new Win32.WINUSB_SETUP_PACKET();
            packet.RequestType = RequestType;
            packet.Request = Request;
            packet.Value = Value;
            packet.Index = Index;
            UInt32 realLength;
            if (!Win32.WinUsb_ControlTransfer(interfaceHandle, packet, null, 0, out realLength, IntPtr.Zero))
            {
                throw new DeviceCommunicationException("Control transfer failed (" + Win32Error.ErrorString() + ").");
            }
        }
        /// <summary>
        /// Sends a request with a data stage of Length bytes and returns them in a new array.
        /// realLength is not checked, so any bytes the device does not fill stay zero.
        /// </summary>
        private byte[] ControlTransfer(byte RequestType, byte Request, UInt16 Value, UInt16 Index, UInt16 Length)
        {
            Win32.WINUSB_SETUP_PACKET packet = new Win32.WINUSB_SETUP_PACKET();
            packet.RequestType = RequestType;
            packet.Request = Request;
            packet.Value = Value;
            packet.Index = Index;
            packet.Length = Length;
            byte[] buffer = new byte[Length];
            UInt32 realLength;
            if (!Win32.WinUsb_ControlTransfer(interfaceHandle, packet, buffer, Length, out realLength, IntPtr.Zero))
            {
                throw new DeviceCommunicationException("Control transfer failed (" + Win32Error.ErrorString() + ").");
            }
            return buffer;
        }
        /// <summary>
        /// While closed, the setter only records the value, which Open sends later. While open, it
        /// also reconfigures the chip. Turning flow control off when it was on purges first;
        /// setting it off when already off does not.
        /// </summary>
        public bool SoftwareFlowControl
        {
            get
            {
                return softwareFlowControl;
            }
            set
            {
                if (isOpen)
                {
                    if (value)
                    {
                        ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_FLOW_CTRL, 0x1311, 0x400);
                    }
                    else
                    {
                        if (softwareFlowControl) Purge();
                        ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_FLOW_CTRL, 0, 0);
                    }
                }
                softwareFlowControl = value;
            }
        }

        /// <summary>
        /// Does nothing when not open. Otherwise it frees the WinUSB handle before closing the file
        /// handle it was created from.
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
        /// Flushes the host-side pipe and resets the chip's serial engine. Data already in transit
        /// can still arrive afterwards; Purge drains it.
        /// </summary>
        public void PurgeQuickly()
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("USB connection is closed.");
            }
            Win32.WinUsb_FlushPipe(interfaceHandle, readPipe);
            //Clear device buffer
            ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_RESET, FTDI_SIO_RESET_SIO, 0);
        }

        /// <summary>
        /// Keeps reading until a transfer returns no more than the 2 status bytes, so data already
        /// on the way is discarded too. Each read waits at most the pipe timeout.
        /// </summary>
        public override void Purge()
        {
            PurgeQuickly();
            UInt32 received = 0;
            //Iterate to make sure the buffer is empty and all data is received.
            do
            {
                Win32.WinUsb_ReadPipe(interfaceHandle, readPipe, packetBuffer, (uint)packetBuffer.Length, out received, IntPtr.Zero);
            } while (received > 2); //2 bytes status data is always returned periodically
        }

        /// <summary>
        /// Not available on this transport; callers use Read or ReadLine.
        /// </summary>
        public override int BytesToRead
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        //Read and cut off extra bytes
        public override int Read(byte[] buffer, int count)
        {
            // ReadData stops at the first unescaped LF. Data containing one ends early, and this
            // throws unless the LF is the last expected byte.
            int read = ReadData(buffer, count);
            if (read != count)
            {
                throw new DeviceCommunicationException("No enough bytes received (" + read.ToString() + " instead of " + count.ToString() + ").");
            }
            return read;
        }

        public override string ReadLine()
        {
            // Stops at the first LF or after 272 bytes; a count equal to the buffer size throws
            // even if the last byte is LF. One trailing LF, then one CR, is removed: "OK\r\n"
            // gives "OK".
            int count = ReadData(lineBuffer, lineBuffer.Length);
            if (count == lineBuffer.Length)
            {
                throw new InvalidOperationException("Received line is too long");
            }
            if (count > 0 && lineBuffer[count - 1] == CHAR_LF)
            {
                count--;
            }
            if (count > 0 && lineBuffer[count - 1] == CHAR_CR)
            {
                count--;
            }
            return System.Text.Encoding.ASCII.GetString(lineBuffer, 0, count);
        }

        /// <summary>
        /// Returns as soon as an unescaped LF or the MaxCount-th byte is stored; otherwise it
        /// throws after about 4 seconds. Bytes later in the same transfer are not kept for the next
        /// call. Escape state carries over between transfers within one call.
        /// </summary>
        private int ReadData(byte[] buffer, int MaxCount)
        {
            UInt32 received;
            byte c;
            bool escape = false;
            DateTime tStart = DateTime.Now;
            int recvCount = 0;
            if (!isOpen)
            {
                throw new InvalidOperationException("USB connection is closed.");
            }
            //packetBuffer always big enough to store all bytes of "line" (with escape character overhead)
            //2 extra bytes for each of: -request, +request
            int readSize = MaxCount * 2;
            // For example, MaxCount 272 gives 544 plus 2 for the single 510-byte step, which is
            // 546, so packetBuffer grows from 512 to 546.
            for (int i = 0; i < MaxCount; i += 510)
            {
                readSize += 2;
            }
            if (packetBuffer.Length < readSize)
            {
                packetBuffer = new byte[readSize];
            }
            do
            {
                if (!Win32.WinUsb_ReadPipe(interfaceHandle, readPipe, packetBuffer, (uint)readSize, out received, IntPtr.Zero))
                {
                    throw new DeviceCommunicationException("Device read failed (" + Win32Error.ErrorString() + ").");
                }
                // Every transfer should contain at least one status pair; fewer than 2 bytes is
                // treated as no reply.
                if (received < 2)
                {
                    throw new DeviceCommunicationException("No reply from FTDI.");
                }
                // Only the status of the first packet in the transfer is checked for overflow bit
                // 0x02.
                if ((packetBuffer[1] & 0x02) != 0)
                {
                    throw new DeviceCommunicationException("RX overflow from FTDI.");
                }
                // Starting at 2 skips the first packet's status bytes. At each later packet
                // boundary, ++i plus the loop's own increment skip two bytes: with 64-byte
                // packets, bytes 64–65 and 128–129.
                for (int i = 2; i < received; ++i)
                {
                    //skip first 2 bytes of every data packet
                    if (i % packetSize == 0)
                    {
                        ++i;
                        continue;
                    }
                    c = packetBuffer[i];
                    if (escape)
                    {
                        // The escaped byte is stored complemented, so 0xF5 becomes 0x0A. This
                        // branch never ends the line, so an escaped LF is plain data. An escape
                        // followed by 0 yields no byte.
                        if (c != 0)
                        {
                            buffer[recvCount] = (byte)(~c);
                            recvCount++;
                        }
                        escape = false;
                    }
                    else
                    {
                        //Manage software flow control
                        if (c == CHAR_ESCAPE && softwareFlowControl)
                        {
                            // When software flow control is off, the escape marker is kept as
                            // ordinary data.
                            escape = true;
                            continue;
                        }
                        buffer[recvCount] = c;
                        recvCount++;
                        //Buffer complete?
                        if (c == CHAR_LF)
                        {
                            return recvCount;
                        }
                    }
                    // Escaped bytes count toward MaxCount as well, so buffer is never written
                    // beyond MaxCount entries.
                    if (recvCount == MaxCount)
                    {
                        return recvCount;
                    }
                }
            } while (DateTime.Now - tStart < TimeSpan.FromSeconds(4));
            throw new DeviceCommunicationException("Timeout while reading line from FTDI.");
        }

        /// <summary>
        /// Sends data in chunks of at most packetSize bytes. A chunk is flushed once it holds more
        /// than packetSize - 2 bytes, or after the last input byte.
        /// </summary>
        public override void Write(byte[] buffer, int count)
        {
            UInt32 sent;
            byte c;
            int sentCount = 0;
            if (!isOpen)
            {
                throw new InvalidOperationException("USB connection is closed.");
            }
            for (int i = 0; i < count; ++i)
            {
                c = buffer[i];
                //Automatic flow control
                if (c == CHAR_LF && i < count - 1 || c == CHAR_ESCAPE || c == CHAR_XON || c == CHAR_XOFF)
                {
                    // With flow control on, LF (except as the final byte), the escape marker, XON
                    // and XOFF are sent as the marker followed by the complement. For example,
                    // 0x11 becomes 0x12 0xEE. ReadData reverses this.
                    if (softwareFlowControl)
                    {
                        packetBuffer[sentCount] = CHAR_ESCAPE;
                        sentCount++;
                        c = (byte)~c;
                    }
                }
                packetBuffer[sentCount] = c;
                sentCount++;
                // An escape adds two bytes at once, so a chunk can reach packetSize but never
                // exceed it: with 64-byte packets, 62 bytes plus a pair gives 64.
                if (sentCount > packetSize - 2 || i == count - 1) //flush internal buffer if already full or last char of a line is added
                {
                    int c2 = 0;
                    // Allows up to five attempts, 10 ms apart. A short write also counts as a
                    // failure, and the whole chunk is sent again.
                    while (!Win32.WinUsb_WritePipe(interfaceHandle, writePipe, packetBuffer, (uint)sentCount, out sent, IntPtr.Zero) || sent != sentCount)
                    {
                        string errString = "Device write failed (" + Win32Error.ErrorString() + " while sending " + bufferToString(buffer, count) + ").";
                        System.Threading.Thread.Sleep(10);
                        c2++;
                        if (c2 > 4)
                        {
                            throw new DeviceCommunicationException("Sending data to device failed.");
                        }
                    }
                    sentCount = 0;
                }
            }
        }

        /// <summary>
        /// Shows at most 32 bytes for an error message: printable bytes as themselves, CR and LF as
        /// \r and \n, and other control bytes as a backslash followed by the raw byte.
        /// </summary>
        private string bufferToString(byte[] buffer, int count)
        {
            StringBuilder value = new StringBuilder(16);
            if (count > 32) count = 32;
            for (int i = 0; i < count; ++i)
            {
                byte c = buffer[i];
                if (c > 31)
                {
                    value.Append((char)c);
                }
                else if (c == '\r')
                {
                    value.Append("\\r");
                }
                else if (c == '\n')
                {
                    value.Append("\\n");
                }
                else
                {
                    value.Append("\\");
                    value.Append((char)c);
                }
            }
            return value.ToString();
        }

        /// <summary>
        /// Throws when closed; otherwise sends the erase request with no data stage.
        /// </summary>
        public void EraseEeprom()
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("USB connection is closed.");
            }
            ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_ERASE_EEPROM, 0, 0);
        }

        /// <summary>
        /// Reads 128 words, each as one 2-byte IN transfer with the word address in Index, combined
        /// little-endian: bytes 0x03, 0x04 give 0x0403. The image then goes to
        /// DeserializeEepromData, which also sets DataValid.
        /// </summary>
        public void ReadEeprom(FT232H_EepromStructure EepromData)
        {
            ushort[] data = new ushort[128];
            for (int i = 0; i < 128; ++i)
            {
                byte[] buffer = ControlTransfer((byte)UsbRequestType.Vendor | (byte)UsbRequestType.DirectionIn, FTDI_SIO_READ_EEPROM, 0, (UInt16)i, 2);
                data[i] = (UInt16)(buffer[0] + 256 * buffer[1]);
            }
            EepromData.DeserializeEepromData(data);
        }

        /// <summary>
        /// SerializeEepromData throws before any transfer unless the structure was filled by a
        /// valid read. Each word goes in the Value field with its address in Index. The latency
        /// timer is set to 119 during the writes and restored to latencyTimer afterwards. All 128
        /// words are then read back; the first mismatch throws, after the EEPROM has already been
        /// written.
        /// </summary>
        public void WriteEeprom(FT232H_EepromStructure EepromData)
        {
            ushort[] data = EepromData.SerializeEepromData();
            ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_LATENCY_TIMER, 119, 0);
            for (int i = 0; i < 128; ++i)
            {
                ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_WRITE_EEPROM, data[i], (UInt16)i);
            }
            ControlTransfer((byte)UsbRequestType.TargetDevice | (byte)UsbRequestType.Vendor, FTDI_SIO_SET_LATENCY_TIMER, latencyTimer, 0);
            for (int i = 0; i < 128; ++i)
            {
                byte[] buffer = ControlTransfer((byte)UsbRequestType.Vendor | (byte)UsbRequestType.DirectionIn, FTDI_SIO_READ_EEPROM, 0, (UInt16)i, 2);
                if (data[i] != (UInt16)(buffer[0] + 256 * buffer[1]))
                {
                    throw new DeviceCommunicationException("FTDI EEPROM verification failed.");
                }
            }
        }
    }
}
