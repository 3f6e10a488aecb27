/*
 * Drives a panel in boot-loader mode through fixed 64-byte command packets. RequestVersion reads a
 * version block and derives the panel id and name from it. UpdateSoftware checks the image's
 * target PID, erases flash, streams each image line as a WriteFlash packet, then reads the version
 * block again to decide success. IsProgramming is the shared state: UpdateSoftware raises it for
 * the whole flash cycle, and RequestVersion and Reset do nothing while it is set.
 */
namespace Weltezo.UsbExpert.UsbPanels
{
	using System;
	using System.IO;
	using System.Threading;
	using Weltezo.Branolia.UsbExpert;
	using Weltezo.Branolia.UsbExpert.Boot;
	using Weltezo.UsbExpert.Panels;

	//
	// a boot loader for HID USBVision panels
	// 
	// Constant PID = 0x2C0 to 0x2FF
	//
	// b-xx-------------- - bootloader status
	// x-bb-------------- - bootloader build low
	// -x--bb------------ - bootloader build high
	// ------xx.xx------- - firmware version
	// ------b------b---- - build high-low
	// xxxxx-------b---bb - firmware revision
	//

	internal class HidBootPanel : BootPanelUsb
    {
        /// <summary>
        /// 704 is 0x2C0, the low end of the PID range in the header comment.
        /// </summary>
        public const ushort PanelPid = 704;

        /// <summary>
        /// Puts the revision number in the high byte above the id read from the panel; e.g.
        /// RevisionNumber 3 and id 5 give 0x305 (773). The name is refreshed before OnIdChanged
        /// fires, so handlers see a matching name, and GetPanelName can be overridden per revision.
        /// </summary>
        protected void SetPanelId(int id)
        {
            using (new CompressedCode())
            {
                panelType = RevisionNumber << 8;
                this._PanelId = id + panelType;
                this.Name = this.GetPanelName();

                OnIdChanged();
            }
        }

        public override void RequestVersion()
        {
            using (new CompressedCode())
            {
                // While a flash cycle runs, nothing is read here and no status event is raised.
                if (!IsProgramming)
                {
                    byte[] response;

                    //
                    // ask the panel for its chip id, and firmware/bootloader versions
                    //
                    if (ReadData(PanelDefs.BootCommands.ReadFlash, 0x00, 2, null, out response))
                    {
                        // The boot version string starts at byte 3 of the reply and the firmware
                        // string starts 6 bytes past its length. A 5-character boot version puts
                        // the firmware string at byte 11; the id always comes from byte 31.
                        _BootVersion = ProcessVersionString(response, 3);
                        _SoftwareVersion = ProcessVersionString(response, _BootVersion.Length + 6, 1);
                        SetPanelId(response[31]);
                    }

                    // Raised whether or not the read succeeded, using the current state.
                    OnStatusChanged(new StatusChangedEventArgs(state, 338.AGT7PZUW()));
                }
            }
        }

        /// <summary>
        /// Every packet is 64 bytes: command, 4-byte address, length, 2 skipped bytes, then up to
        /// 56 data bytes, zero-padded.
        /// </summary>
        protected override void SendCommand(PanelDefs.BootCommands Cmd, int Address, byte Length, byte[] Data)
        {
            using (new CompressedCode())
            {
                MemoryStream packetData = new MemoryStream(64);
                BinaryWriter Packet = new BinaryWriter(packetData);

                // 56 is the space left after the 6-byte header and the 2 skipped bytes.
                if ((Data != null) && (Data.Length > 56))
                    throw new ApplicationException(376.AGT7PZUW());

                // BitConverter yields the 4 address bytes in the machine's byte order.
                byte[] addrData = BitConverter.GetBytes(Address);

                Packet.Write((byte)Cmd);
                Packet.Write(addrData);
                Packet.Write(Length);
                // Seeking past the end does not grow the stream; the next write extends it, and
                // skipped bytes 6 and 7 read as zero.
                Packet.Seek(2, SeekOrigin.Current);

                if (Data != null)
                    Packet.Write(Data);

                // Pads with zeros to 64; e.g. 10 data bytes leave the stream at 18 bytes and 46
                // zeros follow. With null data, the first padding byte lands at offset 8 and fills
                // the gap.
                while (packetData.Length != 64)
                    Packet.Write((byte)0);

                WriteToPipe(packetData);
            }
        }

        public override void UpdateSoftware(string HexFileName)
		{
			using (new CompressedCode())
			{
                EncryptedSoftwareReader Reader = new EncryptedSoftwareReader();

                // Raised before the file is opened, so version polls and resets are ignored for
                // the whole cycle. The finally block clears it on every exit, including the early
                // return and exceptions.
                IsProgramming = true;

                try
                {
                    byte[] Data;
                    int Address, Index;

                    if (Reader.Open(HexFileName))
                    {
                        // A mismatched image throws InvalidOperationException; the handler below
                        // turns it into an Error status and a failed-program event before anything
                        // is erased.
                        if (Reader.TargetPid != ProductId)
                            throw new InvalidOperationException(string.Format(11966.AGT7PZUW(), PanelId.ToString(), Reader.TargetPid.ToString()));

                        EraseSoftware();

                        while (Reader.ReadLine(out Address, out Index, out Data))
                        {
                            // Percent from the read position; e.g. position 512 of 2048 gives 25.
                            OnProgramProgress(Reader.Position * 100 / Reader.Length);

                            // Every line is sent with address 0 and its own byte count as the
                            // length. A line over 56 bytes makes SendCommand throw
                            // ApplicationException, which neither handler here catches.
                            SendCommand(PanelDefs.BootCommands.WriteFlash, 0, (byte)Data.Length, Data);

                            Thread.Sleep(8);
                        }

                        Reader.Close();
                    }
                    else
                    {
                        // A file that cannot be opened reports failure code 1 and returns; success
                        // is reported with 0 after Verify.
                        OnProgramFailed(new ProgramSoftwareProgress(PanelId, 1));
                        return;
                    }

                    // After the last line it waits TransferTimeout before reading back the version
                    // block.
                    Thread.Sleep(TransferTimeout);

                    IsProgramming = false;

                    // Verify throws TimeoutException when no reply comes, which the second handler
                    // reports.
                    if (Verify())
                        OnProgramCompleted(new ProgramSoftwareProgress(PanelId, 0));
                    else
                        OnProgramFailed(new ProgramSoftwareProgress(PanelId, 1));
                }
                catch (InvalidOperationException Ex)
                {
                    OnStatusChanged(new StatusChangedEventArgs(PanelBase.PanelState.Error, 12254.AGT7PZUW() + Ex.Message, Ex));
                    OnProgramFailed(new ProgramSoftwareProgress(PanelId, 1, 12438.AGT7PZUW()));
                }
                catch (TimeoutException Ex)
                {
                    OnStatusChanged(new StatusChangedEventArgs(PanelBase.PanelState.Error, 12520.AGT7PZUW() + Ex.Message, Ex));
                    OnProgramFailed(new ProgramSoftwareProgress(PanelId, 1));
                }
                finally
                {
                    IsProgramming = false;
                }
			}
		}

		public  void		EraseSoftware()
		{
			using (new CompressedCode())
			{
				SendSimpleCommand(PanelDefs.BootCommands.EraseFlash);

                byte[] response;
                // The reply is discarded, so the erase is followed by a round trip to the panel
                // before UpdateSoftware starts writing.
                ReadData(PanelDefs.BootCommands.ReadFlash, 0x00, 2, null, out response);
			}
		}
		private bool		Verify()
		{
			using (new CompressedCode())
			{
				// Here the version string is read from byte 0, not byte 3 as in RequestVersion.
				// Success means the byte one past the string's length is zero; e.g. a 5-character
				// string makes response[6] the deciding byte.
				byte[] response;

				//
				// ask panel for its version
				//
				if (!ReadData(PanelDefs.BootCommands.ReadFlash, 0x00, 2, null, out response))
					throw new TimeoutException(12620.AGT7PZUW());

				string verData = ProcessVersionString(response, 0, 3);

				//
				// check the current program and the CRC
				//
				if (response[verData.Length + 1] == 0)
					return true;

				return false;
			}
		}

		public override void ExitBootMode()
		{
			using (new CompressedCode())
			{
				// Delegates to Reset, so it also does nothing while programming.
				Reset();
			}
		}

		public override void Reset()
		{
			using (new CompressedCode())
			{
                // A reset during a flash cycle is dropped, not deferred.
                if (!IsProgramming)
				    SendSimpleCommand(PanelDefs.BootCommands.Reset);
			}
		}
	}
}
