/*
 * Converts between the bridge chip's 128-word EEPROM image and a set of public fields.
 * DeserializeEepromData unpacks the bit fields, the three string descriptors and a set of validity
 * checks into the fields. SerializeEepromData packs the fields back into a new image and adds the
 * checksum. Both use the same layout: configuration words 0x00–0x0F, strings from word 80 (or 16
 * when the type word is 0x46), marker word 0x45 and a checksum in word 0x7F. Serializing is
 * refused until a deserialize has set DataValid, so an image must be read before one can be
 * written.
 */
using System;
using FT232H_CBUS = MelnoDex.FtdiInterface.FT_232H_CBUS_Options;

namespace MelnoDex
{
    public class FT232H_EepromStructure
    {
        public string Manufacturer = "FTDI";
        public string Description = "USB-Serial Converter";
        public string SerialNumber = "";
        public ushort VendorID = 0x0403;
        public ushort ProductID = 0x6014;
        /// <summary>
        /// Bus power in mA. The image holds half this value in the high byte of word 0x04, so 144
        /// is stored as 72 and an odd value loses 1 mA on a round trip.
        /// </summary>
        public ushort MaxPower = 144;
        public bool SerialNumEnabled;
        public bool RemoteWakeup;
        public bool VCP = true;
        public bool SelfPowered;
        public bool IOPullDown;
        /// <summary>
        /// Low four bits of word 0x00.
        /// </summary>
        public int OperationMode;
        public bool FT1248_BORD;
        public bool FT1248_ClockPolarity;
        public bool FT1248_FlowCtrl;
        public bool Suspend_ACBus7;
        /// <summary>
        /// Only 4, 8, 12 and 16 have a 2-bit code. SerializeEepromData writes code 0 (4 mA) for any
        /// other value; the same holds for PortC_Drive_mA.
        /// </summary>
        public int PortA_Drive_mA = 4;
        public bool PortA_Schmitt;
        public bool PortA_Slew;
        public int PortC_Drive_mA = 4;
        public bool PortC_Schmitt;
        public bool PortC_Slew;

        /// <summary>
        /// Each pin option is one 4-bit nibble, lowest nibble first: C0–C3 in word 0x0C, C4–C7 in
        /// 0x0D, and C8–C9 in the low byte of 0x0E.
        /// </summary>
        public FT232H_CBUS C0;
        public FT232H_CBUS C1;
        public FT232H_CBUS C2;
        public FT232H_CBUS C3;
        public FT232H_CBUS C4;
        public FT232H_CBUS C5;
        public FT232H_CBUS C6;
        public FT232H_CBUS C7;
        public FT232H_CBUS C8;
        public FT232H_CBUS C9;

        /// <summary>
        /// Raw value of word 0x0F. It chooses where the strings start (16 when 0x46, else 80) and
        /// is written back unchanged.
        /// </summary>
        public int EEPROM_Type;
        /// <summary>
        /// Set only by a DeserializeEepromData call that passes every check. SerializeEepromData
        /// throws while it is false.
        /// </summary>
        public bool DataValid;

        /// <summary>
        /// Expects at least 128 words, because word 0x7F is read. DataValid is cleared first, so an
        /// exception partway through leaves it false.
        /// </summary>
        public void DeserializeEepromData(UInt16[] dataRead)
        {
            DataValid = false;

            OperationMode = dataRead[0x00] & 0x0F;
            VCP = (dataRead[0x00] & 0x0010) > 0;
            FT1248_ClockPolarity = (dataRead[0x00] & 0x0100) > 0;
            FT1248_BORD = (dataRead[0x00] & 0x0200) > 0;
            FT1248_FlowCtrl = (dataRead[0x00] & 0x0400) > 0;
            Suspend_ACBus7 = (dataRead[0x00] & 0x8000) > 0;
            VendorID = dataRead[0x01];
            ProductID = dataRead[0x02];
            // For example, word 0x04 = 0x48A0: high byte 0x48 = 72 gives 144 mA. The low byte 0xA0
            // has 0x80 and 0x20 set but not 0x40, so the device is bus powered with remote wakeup.
            MaxPower = (UInt16)(2 * (byte)(dataRead[0x04] >> 8));
            // Both 0x80 and 0x40 must be set. SetUSBConfig always sets 0x80, so an image written
            // with SelfPowered reads back as true.
            SelfPowered = (((byte)(dataRead[0x04] & 0x00FF) & 0x40) == 0x40 && ((byte)(dataRead[0x04] & 0x00FF) & 0x80) == 0x80);
            RemoteWakeup = ((byte)dataRead[0x04] & 0x20) == 0x20;
            IOPullDown = (dataRead[0x05] & 0x0004) > 0;
            SerialNumEnabled = (dataRead[0x05] & 0x0008) > 0;

            int c;
            // Port A uses the low byte of word 0x06; port C uses the same bit positions in the
            // high byte.
            c = dataRead[0x06] & 0x0003;
            switch (c)
            {
                case 0: PortA_Drive_mA = 4; break;
                case 1: PortA_Drive_mA = 8; break;
                case 2: PortA_Drive_mA = 12; break;
                case 3: PortA_Drive_mA = 16; break;
            }
            PortA_Slew = (dataRead[0x06] & 0x0004) > 0;
            PortA_Schmitt = (dataRead[0x06] & 0x0008) > 0;

            c = (dataRead[0x06] >> 8) & 0x0003;
            switch (c)
            {
                case 0: PortC_Drive_mA = 4; break;
                case 1: PortC_Drive_mA = 8; break;
                case 2: PortC_Drive_mA = 12; break;
                case 3: PortC_Drive_mA = 16; break;
            }
            PortC_Slew = (dataRead[0x06] & 0x0400) > 0;
            PortC_Schmitt = (dataRead[0x06] & 0x0800) > 0;

            C0 = (FT232H_CBUS)( dataRead[0x0C] & 0x000F);
            C1 = (FT232H_CBUS)((dataRead[0x0C] & 0x00F0) >> 4);
            C2 = (FT232H_CBUS)((dataRead[0x0C] & 0x0F00) >> 8);
            C3 = (FT232H_CBUS)((dataRead[0x0C] & 0xF000) >> 12);
            C4 = (FT232H_CBUS)( dataRead[0x0D] & 0x000F);
            C5 = (FT232H_CBUS)((dataRead[0x0D] & 0x00F0) >> 4);
            C6 = (FT232H_CBUS)((dataRead[0x0D] & 0x0F00) >> 8);
            C7 = (FT232H_CBUS)((dataRead[0x0D] & 0xF000) >> 12);
            C8 = (FT232H_CBUS)( dataRead[0x0E] & 0x000F);
            C9 = (FT232H_CBUS)((dataRead[0x0E] & 0x00F0) >> 4);

            // The strings are read back to back from the start of the string area, not through the
            // pointer words 0x07–0x09. Each call passes its end address to the next. The serial
            // number is read even when SerialNumEnabled is false.
            int addr = 0;
            int valueAddr = 80;
            EEPROM_Type = dataRead[0x0f];
            if (EEPROM_Type == 0x46)
            {
                valueAddr = 16;
            }
            Manufacturer = GetStringDescriptor(valueAddr, dataRead, ref addr);
            Description = GetStringDescriptor(addr, dataRead, ref addr);
            SerialNumber = GetStringDescriptor(addr, dataRead, ref addr);

            // Check if reserved data is zero
            DataValid = true; // check for invalid data
            // Only bits 5–15 may be set; any of the low five bits of the attribute byte marks the
            // image invalid.
            if (((dataRead[0x04]) & ~0xFFE0) != 0) DataValid = false;
            // Bits 4–7 of each byte of word 0x06 are not used by the port settings and must be
            // zero.
            if (((dataRead[0x06]) & 0xF0F0) != 0) DataValid = false;
            if (((dataRead[0x0E]) & 0xFF00) != 0) DataValid = false;
            if (EEPROM_Type != 'V' && EEPROM_Type != 'f') DataValid = false;

            if (dataRead[0x45] != 'H') DataValid = false;
            // Words 0x10 through 0x4F must all be zero, except the marker word 0x45.
            for (int cnt = 0x10; cnt < 0x50; cnt += 1)
            {
                if ((((dataRead[cnt]) != 0x00)) && (cnt != 0x45)) DataValid = false;
            }            

            // Check the checksum
            if ((dataRead[0x7F] != CalculateChecksum(dataRead))) DataValid = false;
        }

        /// <summary>
        /// The header word's low byte is the descriptor length in bytes, header included, and one
        /// character follows per word. For example, header 0x030A gives 10 / 2 - 1 = 4 characters,
        /// and endAddr is the word after them. A zero length byte gives -1 characters, an empty
        /// string, and an endAddr equal to the header's own address.
        /// </summary>
        private string GetStringDescriptor(int addr, UInt16[] dataRead, ref int endAddr)
        {
            string value = "";
            int charCount = (dataRead[addr] & 0xFF) / 2 - 1;
            addr++;
            // A string never reaches the checksum word 0x7F, so an erased length byte of 0xFF
            // stops there instead of reading past the image.
            int endAddress = Math.Min(addr + charCount, 0x7F);
            for (int cnt = addr; cnt < endAddress; cnt += 1)
            {
                value += (char)(dataRead[cnt]);
            }
            endAddr = endAddress;
            return value;
        }

        /// <summary>
        /// All checks run before any packing. Every word not set below stays zero.
        /// </summary>
        public UInt16[] SerializeEepromData()
        {
            if (!DataValid)
            {
                throw new InvalidOperationException("EEPROM data was not read successfully before.");
            }
            // The 44-character limit keeps all three descriptors, one header word each, inside the
            // string area from word 80 up to the checksum word.
            if (Manufacturer.Length + Description.Length + SerialNumber.Length > 44)
            {
                throw new ArgumentException("The combined length of the Manufacturer, Description and Serial Number strings must not exceed 44.");
            }
            if (MaxPower > 500)
            {
                throw new Exception("Maximum bus power must not exceed 500 mA.");
            }
            
            // Because unused words stay zero, words 0x10–0x4F remain zero apart from 0x45 whenever
            // the strings start at 80, which is what DeserializeEepromData requires.
            UInt16[] DataToWrite = new UInt16[128];

            UInt16 tempUint16 = (UInt16)(OperationMode & 0x000F);
            if (VCP) tempUint16 |= 0x0010;
            if (FT1248_ClockPolarity) tempUint16 |= 0x0100;
            if (FT1248_BORD) tempUint16 |= 0x0200;
            if (FT1248_FlowCtrl) tempUint16 |= 0x0400;
            if (Suspend_ACBus7) tempUint16 |= 0x8000;
            DataToWrite[0x00] = tempUint16;
            DataToWrite[0x01] = VendorID;
            DataToWrite[0x02] = ProductID;
            DataToWrite[0x03] = 0x0900;
            SetUSBConfig(ref DataToWrite[0x04]);
            if (IOPullDown) DataToWrite[0x05] |= 0x0004;
            if (SerialNumEnabled) DataToWrite[0x05] |= 0x0008;
            tempUint16 = 0;
            switch (PortA_Drive_mA)
            {
                case 4: tempUint16 = 0x0000; break;
                case 8: tempUint16 = 0x0001; break;
                case 12: tempUint16 = 0x0002; break;
                case 16: tempUint16 = 0x0003; break;
            }
            if (PortA_Slew) tempUint16 |= 0x0004;
            if (PortA_Schmitt) tempUint16 |= 0x0008;
            // Port C's code goes into the high byte. Adding works because the low byte never
            // reaches 0x0100. For example, port A at 8 mA with slew (0x0005) and port C at 12 mA
            // give 0x0205.
            switch (PortC_Drive_mA)
            {
                case 4: tempUint16 += 0x0000; break;
                case 8: tempUint16 += 0x0100; break;
                case 12: tempUint16 += 0x0200; break;
                case 16: tempUint16 += 0x0300; break;
            }
            if (PortC_Slew) tempUint16 |= 0x0400;
            if (PortC_Schmitt) tempUint16 |= 0x0800;
            DataToWrite[0x06] = tempUint16;
            int addr = 80;
            if (EEPROM_Type == 0x46)
            {
                addr = 16;
            }
            // Each call writes a pointer word at 0x07, 0x08 or 0x09 and moves addr past its
            // descriptor, so the call order decides where each string lands. When SerialNumEnabled
            // is false, no serial descriptor is written and word 0x09 stays zero.
            SetStringDescriptor(Manufacturer, ref DataToWrite, ref addr, 0x07);
            SetStringDescriptor(Description, ref DataToWrite, ref addr, 0x08);
            if (SerialNumEnabled)
            {
                SetStringDescriptor(SerialNumber, ref DataToWrite, ref addr, 0x09);
            }
            DataToWrite[0x0A] = 0;
            DataToWrite[0x0B] = 0;
            UInt16 tempUint16a = 0;
            tempUint16a = (ushort)(((UInt16)C0 & 0x000F) | tempUint16a);
            tempUint16a = (ushort)((((UInt16)C1 & 0x000F) << 4) | tempUint16a);
            tempUint16a = (ushort)((((UInt16)C2 & 0x000F) << 8) | tempUint16a);
            tempUint16a = (ushort)((((UInt16)C3 & 0x000F) << 12) | tempUint16a);
            DataToWrite[0x0C] = tempUint16a;
            UInt16 tempUint16b = 0;
            tempUint16b = (ushort)(((UInt16)C4 & 0x000F) | tempUint16b);
            tempUint16b = (ushort)((((UInt16)C5 & 0x000F) << 4) | tempUint16b);
            tempUint16b = (ushort)((((UInt16)C6 & 0x000F) << 8) | tempUint16b);
            tempUint16b = (ushort)((((UInt16)C7 & 0x000F) << 12) | tempUint16b);
            DataToWrite[0x0D] = tempUint16b;
            UInt16 tempUint16c = 0;
            tempUint16c = (ushort)(((UInt16)C8 & 0x000F) | tempUint16c);
            tempUint16c = (ushort)((((UInt16)C9 & 0x000F) << 4) | tempUint16c);
            DataToWrite[0x0E] = tempUint16c;
            DataToWrite[0x0F] = (UInt16)EEPROM_Type;
            // The checksum is computed last because it covers words 0 through 126, including this
            // marker.
            DataToWrite[0x45] = 'H';
            DataToWrite[0x7F] = CalculateChecksum(DataToWrite);
            return DataToWrite;
        }

        /// <summary>
        /// The high byte is MaxPower / 2; the low byte holds the attribute flags, with 0x80 always
        /// set. For example, 500 mA with remote wakeup gives 250 &lt;&lt; 8 | 0xA0 = 0xFAA0. The
        /// 500 mA limit keeps the halved value within one byte.
        /// </summary>
        private void SetUSBConfig(ref UInt16 dataToWrite)
        {
            UInt16 attributes = 0x0080;
            if (RemoteWakeup) attributes |= 0x0020;
            if (SelfPowered) attributes |= 0x0040;
            dataToWrite = (ushort)((MaxPower / 2) << 8 | attributes);
        }

        /// <summary>
        /// The pointer word takes the descriptor length in bytes in its high byte and the header's
        /// byte address (word address doubled) in its low byte. For example, "FTDI" at word 80
        /// gives length 10, pointer 0x0AA0, header 0x030A, characters in words 81–84, and addrs
        /// leaves as 85. The 0x03 is the USB string descriptor type.
        /// </summary>
        private void SetStringDescriptor(string s, ref UInt16[] dataToWrite, ref int addrs, int pointer)
        {
            int charIndex = 0;
            int length = s.Length * 2 + 2;
            dataToWrite[pointer] = (ushort)(((byte)length << 8) | ((byte)addrs * 2));
            char[] charValues = s.ToCharArray();
            dataToWrite[addrs++] = (ushort)(length | 0x0300);
            while (charIndex < s.Length)
            {
                dataToWrite[addrs++] = charValues[charIndex];
                charIndex++;
            }
        }

        /// <summary>
        /// Covers words 0 to 126, leaving out the checksum word itself. Each step XORs a word into
        /// the running value and rotates the result left by one bit. For example, a first word of 0
        /// turns 0xAAAA into 0x5555.
        /// </summary>
        private UInt16 CalculateChecksum(UInt16[] Data)
        {
            UInt16 chksum = 0xAAAA;
            int cnt = 0;
            do
            {
                UInt16 tempUint16 = (UInt16)(Data[cnt] ^ chksum);
                chksum = (UInt16)(tempUint16 << 1 | tempUint16 >> 15);
                cnt += 1;
            } while ((cnt <= 126));
            return chksum;
        }
    }
}
