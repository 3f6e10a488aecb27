/*
 * Base for a panel in firmware boot mode, giving subclasses request/response reads and programming
 * events while they implement the actual boot commands. ReadData resets a wait handle, records the
 * expected command, sends the request through the subclass's SendCommand and blocks for up to 10
 * seconds. On the receive side, OnNewData parses each incoming packet and, if its command byte
 * matches, stores the payload and signals the handle. Progress, completion and failure events live
 * in the inherited Events list, and disposing while IsProgramming is set reports a failure.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Boot;
using Weltezo.UsbExpert.Panels;
using Weltezo.WinUSB.Framework;
using System;
using System.IO;
using System.Threading;

namespace Weltezo.UsbExpert.UsbPanels
{
    internal abstract class BootPanelBase : PanelBase
	{
        /// <summary>
        /// Signals ReadData that a matching reply has been stored in readData; cmd and readData are
        /// shared between ReadData and ProcessPacket.
        /// </summary>
        private readonly AutoResetEvent reset;
        private PanelDefs.BootCommands cmd;
        private byte[] readData;
		protected int panelType;

		/// <summary>
		/// These static keys give each of the three events a distinct entry in Events.
		/// </summary>
		private static object EventProgramProgressChanged = new object();
		private static object EventProgramCompleted = new object();
		private static object EventProgramFailed = new object();

        private bool isProgramming;

        protected abstract void SendCommand(PanelDefs.BootCommands Cmd, Int32 Address, byte Length, byte[] Data);

        public abstract void UpdateSoftware(string HexFileName);
        public abstract void SetPanelIndex(int Index);
		public abstract void ExitBootMode();

		/// <summary>
		/// Constructor
		/// </summary>
		public BootPanelBase()
		{
            reset = new AutoResetEvent(false);
			Name = "Boot Panel";
			state = PanelState.BootMode;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~BootPanelBase()
		{
			Dispose();
		}

		public override int PanelType
		{
			get
			{
				return panelType;
			}
		}

		public override bool BootMode
		{
			get { return true; }
			// Only a false value has an effect; true is ignored because the getter always returns
			// true.
			set
			{
				if (!value)
				{
					ExitBootMode();
				}
			}
		}

		public event PanelItemEventHandler<ProgramSoftwareProgress> ProgramProgressChanged
		{
			add { Events.AddHandler(EventProgramProgressChanged, value); }
			remove { Events.RemoveHandler(EventProgramProgressChanged, value); }
		}

		protected void OnProgramProgressChanged(ProgramSoftwareProgress e)
		{
			PanelItemEventHandler<ProgramSoftwareProgress> handler = Events[EventProgramProgressChanged] as PanelItemEventHandler<ProgramSoftwareProgress>;

			if (handler != null)
			{
				handler(e);
			}
		}

		public event PanelItemEventHandler<ProgramSoftwareProgress> ProgramCompleted
		{
			add { Events.AddHandler(EventProgramCompleted, value); }
			remove { Events.RemoveHandler(EventProgramCompleted, value); }
		}

		protected void OnProgramCompleted(ProgramSoftwareProgress e)
		{
			PanelItemEventHandler<ProgramSoftwareProgress> handler = Events[EventProgramCompleted] as PanelItemEventHandler<ProgramSoftwareProgress>;

			if (handler != null)
			{
				handler(e);
			}
		}

		public event PanelItemEventHandler<ProgramSoftwareProgress> ProgramFailed
		{
			add { Events.AddHandler(EventProgramFailed, value); }
			remove { Events.RemoveHandler(EventProgramFailed, value); }
		}

		protected void OnProgramFailed(ProgramSoftwareProgress e)
		{
			PanelItemEventHandler<ProgramSoftwareProgress> handler = Events[EventProgramFailed] as PanelItemEventHandler<ProgramSoftwareProgress>;

			if (handler != null)
			{
				handler(e);
			}
		}

		protected void SetPanelId(int Id)
		{
			if (Id != this._PanelId)
			{
				// The low nibble is dropped, so id 0x53 gives panel type 0x50. This is set before
				// GetPanelName so that its fallback switch sees the new type.
				panelType = Id & 0xF0;
				this._PanelId = Id;
				Name = this.GetPanelName();
				OnIdChanged();
			}
		}

		/// <summary>
		/// Convert panel type into description
		/// </summary>
		protected virtual string GetPanelName()
		{
			// The revision number is tried as a product id first, then the panel type; an unknown
			// pair leaves Name unchanged.
			switch ((PanelDefs.UsbExpertPids)RevisionNumber)
			{
				case PanelDefs.UsbExpertPids.TouchProgramPanel: return "Touch Program";
				case PanelDefs.UsbExpertPids.TouchPresetPanel: return "Touch Preset";
				case PanelDefs.UsbExpertPids.TouchPlaybackPanel: return "Touch Playback";
				case PanelDefs.UsbExpertPids.ExpertTouchWingPanel: return "Wing Panel";
				case PanelDefs.UsbExpertPids.MobilePanel: return "mPanel";
				case PanelDefs.UsbExpertPids.SecurityKey: return "Security USB Key";
				case PanelDefs.UsbExpertPids.MediaServerController: return "Media Server";
				case PanelDefs.UsbExpertPids.InfinityEdidPanel: return "Video EDID";
				case PanelDefs.UsbExpertPids.InfinityDsbPanel: return "Video Distro";
				case PanelDefs.UsbExpertPids.OneDmxPanel: return "One DMX Node";
				case PanelDefs.UsbExpertPids.TNS: return "TNS";
				default:
					switch ((PanelDefs.PanelTypes)PanelType)
					{
						case PanelDefs.PanelTypes.MasterPanel: return "Master Panel";
						case PanelDefs.PanelTypes.ProgramPanel: return "Program Panel";
						case PanelDefs.PanelTypes.PresetFaderPanel: return "Preset Fader Panel";
						case PanelDefs.PanelTypes.PlaybackPanel: return "Playback Panel";
						case PanelDefs.PanelTypes.ScreenPanel: return "Screen Panel";
						case PanelDefs.PanelTypes.ShowSafeScreen: return "Show Safe Screen";
						case PanelDefs.PanelTypes.DMXPanel: return "DMX Panel";
						default: return this.Name;
					}
			}
		}

		/// <summary>
		/// Processing loop
		/// </summary>
		public override void Pulse()
		{
			// Boot mode - nothing to do
		}

        protected override void OnNewData(IUsbPipe pipe, MemoryStream data)
        {
            BinaryReader reader = new BinaryReader(data);

            // Every boot reply starts with its command byte, and the rest of the stream is passed
            // on unread.
            PanelDefs.BootCommands command = (PanelDefs.BootCommands)reader.ReadByte();

            this.ProcessPacket(command, reader);
        }

        private void ProcessPacket(PanelDefs.BootCommands command, BinaryReader reader)
        {
            // Replies to commands other than the one ReadData is waiting for are dropped. After
            // the command byte comes one length byte, then three address bytes, then that many
            // data bytes.
            if (command == cmd)
            {
                int length = reader.ReadByte();
                reader.ReadBytes(3);    // address

                readData = reader.ReadBytes(length);

                reset.Set();
            }
        }

		protected bool ReadData(PanelDefs.BootCommands Cmd, Int32 Address, byte Length, Byte[] Data, out byte[] ReturnedData)
		{
            // The handle is cleared before sending so that a late reply to an earlier request
            // cannot satisfy this wait. cmd is set before SendCommand so that a fast reply is
            // still matched.
            reset.Reset();

            this.cmd = Cmd;

            this.SendCommand(Cmd, Address, Length, Data);

            // On timeout ReturnedData is null and false is returned; a reply that arrives later
            // still overwrites readData.
            if (reset.WaitOne(10000, false))
            {
                ReturnedData = readData;
                return true;
            }
            else
            {
                ReturnedData = null;
                return false;
            }
		}

        public bool IsProgramming
        {
            get { return this.isProgramming; }
            protected set { this.isProgramming = value; }
        }

        protected void OnProgramProgress(int Progress)
        {
            OnProgramProgressChanged(new ProgramSoftwareProgress(base._PanelId, Progress));
        }

        public override void Dispose()
        {
            if (this.IsProgramming)
            {
                // A panel disposed mid-programming, including from the finalizer, reports failure
                // with progress value 1 before the base cleanup runs.
                OnProgramFailed(new ProgramSoftwareProgress(this.PanelId, 1));
            }

            base.Dispose();
        }
    }
}
