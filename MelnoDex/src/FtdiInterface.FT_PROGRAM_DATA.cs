using System;
using System.Runtime.InteropServices;

namespace MelnoDex
{
	/// <summary>
	/// FTDI USB to serial interface.
	/// </summary>
	public partial class FtdiInterface : CommunicationInterface
	{
	    /// <summary>
	    /// Field order and types must match the driver's program-data layout exactly; it is passed
	    /// by reference to FT_EE_Read and FT_EE_Program, so removing, adding or reordering any
	    /// field, including the private ones, corrupts the exchange.
	    /// </summary>
	    [Serializable]
		public struct FT_PROGRAM_DATA
		{
			/// <summary>
			/// Signature1, Signature2 and Version identify the layout revision to the driver;
			/// NewEepromData sets them before each read.
			/// </summary>
			public UInt32 Signature1;
			public UInt32 Signature2;
			public UInt32 Version;
			public UInt16 VendorId;
			public UInt16 ProductId;
			/// <summary>
			/// The four strings are marshalled as pointers to ANSI buffers; the driver writes into
			/// them on a read, so their length sets the buffer capacity.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public String Manufacturer;
			[MarshalAs(UnmanagedType.LPStr)]
			public String ManufacturerId;
			[MarshalAs(UnmanagedType.LPStr)]
			public String Description;
			[MarshalAs(UnmanagedType.LPStr)]
			public String SerialNumber;
			public UInt16 MaxPower;
			public UInt16 PnP;
			public UInt16 SelfPowered;
			public UInt16 RemoteWakeup;
			//Rev4 extensions
			byte Rev4;  //true if Rev4 chip, false otherwise
			byte IsoIn; //non-zero if in endpoint is isochronous
			byte IsoOut;    //non-zero if out endpoint is isochronous
			byte PullDownEnable;	//non-zero if pull down enabled
			byte SerNumEnable;  //non-zero if serial number to be used
			byte USBVersionEnable;  //non-zero if chip uses USBVersion
			UInt16 USBVersion;	//BCD (0x0200 => USB2)
			//Rev 5 (FT2232) extensions
			byte Rev5;  //true if Rev5 chip, false otherwise
			byte IsoInA;    //non-zero if in endpoint is isochronous
			byte IsoInB;    //non-zero if in endpoint is isochronous
			byte IsoOutA;   //non-zero if out endpoint is isochronous
			byte IsoOutB;   //non-zero if out endpoint is isochronous
			byte PullDownEnable5;	//non-zero if pull down enabled
			byte SerNumEnable5; //non-zero if serial number to be used
			byte USBVersionEnable5; //non-zero if chip uses USBVersion
			UInt16 USBVersion5;	//BCD (0x0200 => USB2)
			byte AIsHighCurrent; //non-zero if interface is high current
			byte BIsHighCurrent; //non-zero if interface is high current
			byte IFAIsFifo; //non-zero if interface is 245 FIFO
			byte IFAIsFifoTar; //non-zero if interface is 245 FIFO CPU target
			byte IFAIsFastSer; //non-zero if interface is Fast serial
			byte AIsVCP;	//non-zero if interface is to use VCP drivers
			byte IFBIsFifo; //non-zero if interface is 245 FIFO
			byte IFBIsFifoTar; //non-zero if interface is 245 FIFO CPU target
			byte IFBIsFastSer; //non-zero if interface is Fast serial
			byte BIsVCP;	//non-zero if interface is to use VCP drivers
			//Rev 6 (FT232B) extensions
			public byte UseExtOsc;	//Use External Oscillator
			public byte HighDriveIOs;	//High Drive I/Os
			public byte EndpointSize;	//Endpoint size
			public byte PullDownEnableR;	//non-zero if pull down enabled
			public byte SerNumEnableR; //non-zero if serial number to be used
			public byte InvertTXD;	//non-zero if invert TXD
			public byte InvertRXD;	//non-zero if invert RXD
			public byte InvertRTS;	//non-zero if invert RTS
			public byte InvertCTS;	//non-zero if invert CTS
			public byte InvertDTR;	//non-zero if invert DTR
			public byte InvertDSR;	//non-zero if invert DSR
			public byte InvertDCD;	//non-zero if invert DCD
			public byte InvertRI;	//non-zero if invert RI
			/// <summary>
			/// Cbus0 to Cbus4 hold values meant to line up with FT_232R_CBUS_Options.
			/// </summary>
			public byte Cbus0;	//Cbus Mux control
			public byte Cbus1;	//Cbus Mux control
			public byte Cbus2;	//Cbus Mux control
			public byte Cbus3;	//Cbus Mux control
			public byte Cbus4;	//Cbus Mux control
			public byte RIsD2XX;  //non-zero if using D2XX drivers
			// Rev 7 (FT2232D) Extensions
			byte PullDownEnable7;  //non-zero if pull down enabled
			byte SerNumEnable7; //non-zero if serial number to be used
			byte ALSlowSlew; //non-zero if AL pins have slow slew
			byte ALSchmittInput; //non-zero if AL pins are Schmitt input
			byte ALDriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte AHSlowSlew; //non-zero if AH pins have slow slew
			byte AHSchmittInput; //non-zero if AH pins are Schmitt input
			byte AHDriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte BLSlowSlew; //non-zero if BL pins have slow slew
			byte BLSchmittInput; //non-zero if BL pins are Schmitt input
			byte BLDriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte BHSlowSlew; //non-zero if BH pins have slow slew
			byte BHSchmittInput; //non-zero if BH pins are Schmitt input
			byte BHDriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte IFAIsFifo7; //non-zero if interface is 245 FIFO
			byte IFAIsFifoTar7; //non-zero if interface is 245 FIFO CPU target
			byte IFAIsFastSer7; //non-zero if interface is Fast serial
			byte AIsVCP7;	//non-zero if interface is to use VCP drivers
			byte IFBIsFifo7; //non-zero if interface is 245 FIFO
			byte IFBIsFifoTar7; //non-zero if interface is 245 FIFO CPU target
			byte IFBIsFastSer7; //non-zero if interface is Fast serial
			byte BIsVCP7;	//non-zero if interface is to use VCP drivers
			byte PowerSaveEnable; //non-zero if using ACBUS7 to save power for self-powered designs
			//Rev 8 (FT4232H) Extensions
			byte PullDownEnable8;  //non-zero if pull down enabled
			byte SerNumEnable8; //non-zero if serial number to be used
			byte ASlowSlew;  //non-zero if AC pins have slow slew
			byte ASchmittInput; //non-zero if AC pins are Schmitt input
			byte ADriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte BSlowSlew;  //non-zero if AD pins have slow slew
			byte BSchmittInput; //non-zero if AD pins are Schmitt input
			byte BDriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte CSlowSlew;  //non-zero if BC pins have slow slew
			byte CSchmittInput; //non-zero if BC pins are Schmitt input
			byte CDriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte DSlowSlew;  //non-zero if BD pins have slow slew
			byte DSchmittInput; //non-zero if BD pins are Schmitt input
			byte DDriveCurrent; //valid values are 4mA, 8mA, 12mA, 16mA
			byte ARIIsTXDEN; //non-zero if port A uses RI as RS485 TXDEN
			byte BRIIsTXDEN; //non-zero if port B uses RI as RS485 TXDEN
			byte CRIIsTXDEN; //non-zero if port C uses RI as RS485 TXDEN
			byte DRIIsTXDEN; //non-zero if port D uses RI as RS485 TXDEN
			byte AIsVCP8;	//non-zero if interface is to use VCP drivers
			byte BIsVCP8;	//non-zero if interface is to use VCP drivers
			byte CIsVCP8;	//non-zero if interface is to use VCP drivers
			byte DIsVCP8;	//non-zero if interface is to use VCP drivers
			//Rev 9 (FT232H) Extensions
			public byte PullDownEnableH; //non-zero if pull down enabled
			public byte SerNumEnableH; //non-zero if serial number to be used
			public byte ACSlowSlewH; //non-zero if AC pins have slow slew
			public byte ACSchmittInputH; //non-zero if AC pins are Schmitt input
			public byte ACDriveCurrentH; //valid values are 4mA, 8mA, 12mA, 16mA
			public byte ADSlowSlewH; //non-zero if AD pins have slow slew
			public byte ADSchmittInputH; //non-zero if AD pins are Schmitt input
			public byte ADDriveCurrentH; //valid values are 4mA, 8mA, 12mA, 16mA
			public byte Cbus0H;  //Cbus Mux control
			public byte Cbus1H;  //Cbus Mux control
			public byte Cbus2H;  //Cbus Mux control
			public byte Cbus3H;  //Cbus Mux control
			public byte Cbus4H;  //Cbus Mux control
			public byte Cbus5H;  //Cbus Mux control
			public byte Cbus6H;  //Cbus Mux control
			public byte Cbus7H;  //Cbus Mux control
			public byte Cbus8H;  //Cbus Mux control
			public byte Cbus9H;  //Cbus Mux control
			public byte IsFifoH; //non-zero if interface is 245 FIFO
			public byte IsFifoTarH; //non-zero if interface is 245 FIFO CPU target
			public byte IsFastSerH; //non-zero if interface is Fast serial
			public byte IsFT1248H; //non-zero if interface is FT1248
			public byte FT1248CpolH; //FT1248 clock polarity - clock idle high (1) or clock idle low (0)
			public byte FT1248LsbH; //FT1248 data is LSB (1) or MSB (0)
			public byte FT1248FlowControlH; //FT1248 flow control enable
			public byte IsVCPH; //non-zero if interface is to use VCP drivers
			public byte PowerSaveEnableH; //non-zero if using BCBUS7 to save power for self-powered designs
		};

		/// <summary>
		/// Template for a read: the strings are pre-filled to 32, 16, 64 and 16 characters so the
		/// driver receives buffers large enough to write into.
		/// </summary>
		public FT_PROGRAM_DATA NewEepromData()
		{
			// Signature values 0 and 0xffffffff with Version 5 select the program-data layout
			// revision used by the driver.
			return new FT_PROGRAM_DATA()
			{
				Signature1 = 0,
				Signature2 = 0xffffffff,
				Version = 5,
				Manufacturer = new string('-', 32),
				ManufacturerId = new string('-', 16),
				Description = new string('-', 64),
				SerialNumber = new string('-', 16)
			};
		}

		/// <summary>
		/// Reads the EEPROM.
		/// </summary>
		/// <exception cref="MelnoDex.DeviceCommunicationException">
		/// FTDI communication is closed.
		/// or
		/// Failed to read EEPROM.
		/// </exception>
		public FT_PROGRAM_DATA ReadEeprom()
		{
			// Checks only that the library is loaded, not that the handle is still valid; driver
			// errors surface as FT_STATUS failures.
			if (ftlib == IntPtr.Zero)
				throw new DeviceCommunicationException("FTDI communication is closed.");
			// A fresh template is needed on every read because the driver overwrites the string
			// buffers.
			FT_PROGRAM_DATA data = NewEepromData();
			ftStatus = FT_EE_Read(ftHandle, ref data);
			if (ftStatus != FT_STATUS.FT_OK)
				throw new DeviceCommunicationException("Failed to read EEPROM (error " + ftStatus.ToString() + ").");
			return data;
		}

		/// <summary>
		/// Writes the EEPROM.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <exception cref="MelnoDex.DeviceCommunicationException">
		/// FTDI communication is closed.
		/// or
		/// Failed to write EEPROM.
		/// </exception>
		public void WriteEeprom(FT_PROGRAM_DATA data)
		{
			if (ftlib == IntPtr.Zero)
				throw new DeviceCommunicationException("FTDI communication is closed.");
			// Whatever struct is passed is written to the device's configuration memory as a
			// whole, so callers usually start from a ReadEeprom result and change only selected
			// fields.
			ftStatus = FT_EE_Program(ftHandle, ref data);
			if (ftStatus != FT_STATUS.FT_OK)
				throw new DeviceCommunicationException("Failed to write EEPROM (error " + ftStatus.ToString() + ").");
		}
	}
}
