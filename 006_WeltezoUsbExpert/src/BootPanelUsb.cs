/*
 * Drives a boot-loader panel over USB: it reads version strings and a board number from the
 * panel's EEPROM, and rewrites its flash and EEPROM from a hex file. Each command is packed into a
 * 64-byte buffer (command byte, length byte, three address bytes, then up to 59 data bytes) and
 * written to the out pipe. Reads go through ReadData from the base class. UpdateSoftware holds
 * IsProgramming set for the whole run, and RequestVersion, SetPanelIndex and ExitBootMode do
 * nothing while it is set.
 */
using System;
using System.IO;


namespace Weltezo.UsbExpert
{
    using Weltezo.UsbExpert.UsbPanels;
    using Weltezo.UsbExpert.Panels;
    using Weltezo.Branolia.UsbExpert;
    using Weltezo.Branolia.UsbExpert.Boot;
    
    class BootPanelUsb : BootPanelBase
    {
        #region Constants

        public const UInt16 PanelPid = 0x210;

        #endregion

        #region Constructor

        public BootPanelUsb()
        {
        }

        #endregion

        #region Properties

        public override PanelRoles Roles
        {
            get
            {
                return (PanelRoles.BootPanel);
            }
        }

        /// <summary>
        /// Under the USB standard, bit 7 set means an IN endpoint, so 0x81 is IN endpoint 1, the
        /// partner of OUT endpoint 1 below.
        /// </summary>
        public override int InEndpoint
        {
            get { return (0x81); }
        }

        public override int OutEndpoint
        {
            get { return (1); }
        }


        #endregion

        #region Methods

        public override void RequestVersion()
        {
            if (!IsProgramming)
            {
                byte[] Data;

                // A failed read leaves the earlier version value in place instead of clearing it.
                if (ReadEEPROM(PanelDefs.PanelMemoryAddresses.SoftwareVersion, 32, out Data))
                {
                    _SoftwareVersion = PanelBase.ProcessVersionString(Data, 3);
                }

                if (ReadEEPROM(PanelDefs.PanelMemoryAddresses.BootVersion, 32, out Data))
                {
                    _BootVersion = PanelBase.ProcessVersionString(Data, 3);
                }

                if (ReadEEPROM(PanelDefs.PanelMemoryAddresses.EEPROMStart, 1, out Data))
                {
                    // The EEPROMStart Array is the start 
                    //memory address for the EEPROM on this board
                    int arrayAddress = Data[0];
                    // The panel id is the base byte plus the low four bits of the board id byte;
                    // for example, base 0x10 and board byte 0x37 give 0x10 + 0x07 = 0x17.
                    if (ReadEEPROM(PanelDefs.PanelMemoryAddresses.BoardId, 1, out Data))
                    {
                        // pin inputs are only 4 bits
                        SetPanelId(arrayAddress + (Data[0] & 0x0F));
                    }
                }   
                // Raised whenever the panel is not programming, even if some of the reads above
                // failed.
                OnStatusChanged(new StatusChangedEventArgs(this.state, Resources.Version, null));
            }


        }

        protected void SendSimpleCommand(PanelDefs.BootCommands Cmd)
        {
            MemoryStream ms = new MemoryStream(64);
            BinaryWriter bw = new BinaryWriter(ms);

            bw.Write((byte)Cmd);

            WriteToPipe(ms);
        }

        /// <summary>
        /// The buffer holds 5 header bytes plus at most 59 data bytes, which is 64. The Length byte
        /// is sent as given and is not taken from Data, so reads can ask for a length with no data.
        /// Only the lowest three address bytes are sent, in host byte order, which is low byte
        /// first on little-endian machines.
        /// </summary>
        protected override void SendCommand(PanelDefs.BootCommands Cmd, int Address, byte Length, byte[] Data)
        {
            MemoryStream ms = new MemoryStream(64);
            BinaryWriter bw = new BinaryWriter(ms);

            if (Data != null)
                if (Data.Length > 59) throw new ApplicationException(Resources.Boot_Send_c0);

            byte[] AddressBytes = System.BitConverter.GetBytes(Address);
            bw.Write((byte)Cmd);
            bw.Write((byte)Length);
            bw.Write((byte)AddressBytes[0]);
            bw.Write((byte)AddressBytes[1]);
            bw.Write((byte)AddressBytes[2]);
            if (Data != null) bw.Write(Data);
            WriteToPipe(ms);
        }

        protected bool ReadEEPROM(PanelDefs.PanelMemoryAddresses Address, byte Length, out byte[] Data)
        {
            return ReadData(PanelDefs.BootCommands.ReadEEData, (int)Address, (byte)Length, null, out Data);
        }

        /// <summary>
        /// Flash is valid from 0x800 up to 32767. Each ProgramPage call uses up to the end of one
        /// 64-byte block, and both the data index and the target address move forward by that
        /// count. For example, 40 bytes at 0x830 take 16 bytes for block 0x800, then 24 bytes at
        /// 0x840. Each block gets up to five tries.
        /// </summary>
        private bool ProgramFlash(int Address, byte[] Data)
        {
            int i;
            int start = Address;
            int end;

            if (Address < 0x800) throw new ApplicationException(Resources.Boot_ProgramFlash_c_0);
            if (Address + Data.Length > 32767) throw new ApplicationException(Resources.Boot_ProgramFlash_c_0);

            for (i = 0; i < Data.Length; i += end)
            {
                end = -1;
                for (int j = 0; j < 5 && (end<0); j++) // try the page up to 5 times
                    end = this.ProgramPage(start, Data, i);                    

                if (end < 0) return false;

                start += end;
            }
            return true;
        }

        private int ProgramPage(int Address, byte[] Data, int Start)
        {
            int Start1, i;
            byte[][] Payload1 = new byte[4][];
            byte[][] Payload2 = new byte[4][];
            byte[][] Payload3 = new byte[4][];     

            int Length1 = Data.Length-Start;

            // Start1 is the offset inside a 64-byte block whose boundaries are counted from 0x800,
            // and Start2 is that block's first address.
            Start1 = (Address - 0x800) % 64;
            int Start2 = Address - Start1;

            // Read existing contents of the 64 Byte flash block.

            for (i = 0; i < 4; i++)
            {
                // Each 16-byte segment is read twice: Payload3 becomes the image to write, and
                // Payload1 keeps the original contents for checking afterwards.
                if (!ReadData(PanelDefs.BootCommands.ReadFlash, (Start2 + (i * 16)), 16, null, out Payload3[i]))
                    return -1;
                if (!ReadData(PanelDefs.BootCommands.ReadFlash, (Start2 + (i * 16)), 16, null, out Payload1[i]))
                    return -1;
            }
            //insert overwriting data that needs to be written from the program address
            i = Start1;
            // Copies the new bytes over the image from offset Start1 and stops at the block end or
            // when the data runs out.
            for (int k = 0; k < Length1 && i < 64; i++, k++)
            {
                if (Payload3[i / 16][i % 16] != Data[Start + k])
                    Payload3[i / 16][i % 16] = 0;
                Payload3[i / 16][i % 16] = Data[Start + k];
            }

            // Erase the section of the flash etc. and then write the data back as it was originally.

            SendCommand(PanelDefs.BootCommands.EraseFlash, Start2, 1, null);

            // The block is erased as a whole, so all 64 bytes are written back, including the ones
            // not being changed.
            for (i = 0; i < 4; i++)
                SendCommand(PanelDefs.BootCommands.WriteFlash, Start2 + (i * 16), 16, Payload3[i]);

            // Read data, compare to original and then to overwriting data

            for (i = 0; i < 4; i++)
            {
                // Every byte read back must match the written image, and bytes outside the new
                // data range must still equal the original. Any mismatch returns -1, and the
                // caller then retries the whole block.
                if (!ReadData(PanelDefs.BootCommands.ReadFlash, Start2 + (i * 16), 16, null, out Payload2[i])) return -1;
                for (int j = 0; j < Payload2[i].Length; j++)
                {
                    if (Payload2[i][j] != Payload3[i][j]) return -1;
                    if ((i * 16 + j < Start1 || i * 16 + j >= Start1 + Length1) && Payload2[i][j] != Payload1[i][j]) return -1;
                }

            }
            int rest;
            // Returns the number of bytes used in this block: with Length1 = 40 and Start1 = 48,
            // rest is 40 - 16 = 24, so 16 is returned; with Length1 = 10 it is negative, so all 10
            // are returned.
            rest = Length1 - (64 - Start1);
            if (rest < 0)
            {
                rest = Length1;
            }
            else
            {
                rest = Length1 - rest;
            }
            return rest;
        }

        /// <summary>
        /// Only the lower bound 0xF00000 is checked here; UpdateSoftware only calls this for
        /// addresses up to 0xF000FF.
        /// </summary>
        protected bool ProgramEEPROM(int Address, byte[] Data)
        {
            if (Address < 0xf00000) throw new ApplicationException (Resources.Boot_ProgramFlash_c_0);
            int i, end;
            int start = Address;
            for (i = 0; i < Data.Length; i += end)
            {
                end = -1;
                for (int j = 0; j < 5 && (end<0) ; j++) // try the page up to 5 times
                    end = this.ProgramEEPage(start, Data, i);
               
                if (end < 0)
                    return false;

                start += end;
            }
            return true;
        }

        /// <summary>
        /// Writes at most 16 bytes, reads the same count back, and returns that count only if every
        /// byte matches; otherwise it returns -1.
        /// </summary>
        private int ProgramEEPage(int Address, byte[] Data, int Start)
        {
            byte[] bytes2, bytes;
           
            int payload = Data.Length - Start;
      
            if (payload > 16)
                payload = 16;

            bytes = new byte[payload];
            Array.Copy(Data, Start, bytes, 0, payload);

            // Program additional opcodes
            SendCommand(PanelDefs.BootCommands.WriteEEData, Address, (byte)(payload), bytes);

            // Read additional opcodes
            if (!ReadData(PanelDefs.BootCommands.ReadEEData, Address, (byte)(payload), null, out bytes2)) 
                return -1;

            // Are they the equal?
            for (int i = 0; i < bytes2.Length; i++)
            {
                if (bytes2[i] != bytes[i]) 
                    return -1;
            }
            return payload;
        }

        public override void UpdateSoftware(string HexFileName)
        {
            HexSoftwareReader reader1 = new HexSoftwareReader();
            int Address, Length1;
            int error = 0;
            IsProgramming = true;

            byte[] Data;
            if (reader1.Open(HexFileName))
            {
                // Because & does not short-circuit, ReadLine is still called once more after an
                // error is set before the loop stops.
                while (reader1.ReadLine(out Address, out Length1, out Data) & error == 0)
                {
                    // Progress is the reader's position as a whole-number percentage of its
                    // length.
                    OnProgramProgress(reader1.Position * 100 / reader1.Length);
                    // Only records for which the reader reports 0 in Length1 are programmed; all
                    // others are skipped.
                    if (Length1 == 0)
                    {
                        // The address decides the target: the flash range 0x800–32767 or the
                        // EEPROM range 0xF00000–0xF000FF. Addresses in neither range are ignored.
                        if (Address >= 0x800 && Address <= 32767 && !ProgramFlash(Address, Data))
                        {
                             OnStatusChanged(new StatusChangedEventArgs(PanelBase.PanelState.Error, Resources.Boot_ProgramFlash_c_1, null));
                             error = 1;
                        }
                             

                        if (Address >= 0xF00000 && Address <= 0xF000FF && !ProgramEEPROM(Address, Data))
                        {
                            OnStatusChanged(new StatusChangedEventArgs(PanelBase.PanelState.Error, Resources.Boot_ProgramEEPROM_c_1, null));
                            error = 2;    
                        }

                    }
                }
                reader1.Close();
            }
            else
                error = 1;

            IsProgramming = false;


            // An error code of 1 means the file could not be opened or a flash write failed, and 2
            // means an EEPROM write failed.
            if (error != 0)
            {
                OnProgramFailed(new ProgramSoftwareProgress(this._PanelId, error));
            }
            else
                OnProgramCompleted(new ProgramSoftwareProgress(this._PanelId, error));
        }

        /// <summary>
        /// Virtual, so a derived panel can move the EEPROM byte that SetPanelIndex writes.
        /// </summary>
        public virtual int BoardIdAddress { get { return 0xF00001; } }

        /// <summary>
        /// Writes the index as one byte to BoardIdAddress, then resets the panel. The cast to byte
        /// keeps only the low eight bits of Index.
        /// </summary>
        public override void SetPanelIndex(int Index)
        {
            byte[] Data = new byte[1];

            if (!IsProgramming)
            {
                Data[0] = (byte)Index;
                SendCommand(PanelDefs.BootCommands.WriteEEData, BoardIdAddress, 1, Data);
                SendSimpleCommand(PanelDefs.BootCommands.Reset);
            }
        }

        /// <summary>
        /// Writes 0xFC to EEPROM address 0xF000FF, the top of the range UpdateSoftware programs,
        /// and then resets the panel.
        /// </summary>
        public override void ExitBootMode()
        {

            byte[] Data = new byte[] { 0xFC };
            if (!IsProgramming)
            {
                SendCommand(PanelDefs.BootCommands.WriteEEData,
                    0xF000FF,
                    1, Data);
                SendSimpleCommand(PanelDefs.BootCommands.Reset);
            }
        }
    }
}
#endregion
