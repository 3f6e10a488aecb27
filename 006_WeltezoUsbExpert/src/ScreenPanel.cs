/*
 * Holds screen settings and drives two USB screen panels that keep three layer buffers each.
 * Drawing and visibility calls only fill buffers and set flags. A background thread per panel
 * turns pending changes into LcdIo commands (a visibility mask and a cursor offset) and then
 * pushes the layer bytes to the device. Setter methods scale a 0..1000 value into the device's
 * range and write framed packets through the inherited pipe helpers. GetProperties replies fill
 * the shared ScreenProperties under a lock, and callers read it only as a copy.
 */
using System;
using System.IO;
using System.Threading;
using Weltezo.General.ExceptionHandling;

using System.Drawing;


namespace Weltezo.UsbExpert
{
	/// <summary>
	/// Plain holder for a panel's resolution and its contrast, brightness and lamp values; the
	/// panels hand it out only as a copy from CurrentProperties.
	/// </summary>
	public class ScreenProperties
	{
		private int _horizontalResolution;
		private int _verticalResolution;

		private int _Contrast;
		private int _Brightness;
		private int _LampIntensity;

		public ScreenProperties()
		{
		}        
        /// <summary>
        /// Copy constructor used by CurrentProperties, so a caller gets a snapshot of all five
        /// fields that it can change without touching the panel's own instance.
        /// </summary>
        public ScreenProperties(ScreenProperties Source)
		{
			_horizontalResolution = Source._horizontalResolution;
			_verticalResolution = Source._verticalResolution;

			_Contrast = Source._Contrast; 
            _Brightness = Source._Brightness;
			_LampIntensity = Source._LampIntensity;
        }

        /// <summary>
        /// Maps the args' Width and Height onto horizontal and vertical resolution; the other three
        /// values copy across by name.
        /// </summary>
        public ScreenProperties(Acw.UsbExpert.ScreenPropertiesArgs Source)
		{
			_horizontalResolution = Source.Width;
			_verticalResolution = Source.Height;

			_Contrast = Source.Contrast; 
            _Brightness = Source.Brightness;
			_LampIntensity = Source.LampIntensity;
        }

		public int		HorizontalResolution
		{
			get{ return _horizontalResolution;}
			set	{ _horizontalResolution = value;}
		}
		
		public int		VerticalResolution
		{
			get{ return _verticalResolution;}
			set	{ _verticalResolution = value;}
		}

		public int		Contrast
		{
			get{ return _Contrast;}
			set { _Contrast = value;}
		}

		public int		Brightness
		{
			get{ return _Brightness;}
			set { _Brightness = value;}
		}

		public int		LampIntensity
		{
			get{ return _LampIntensity;}
			set { _LampIntensity = value;}
		}
    }

	/// <summary>
	/// Really this should be common to all screen panels even the show safe ones
	/// but there's no point changing it at this stage.
	/// </summary>
	public class ScreenPanelUsb : PanelBase , IScreenPanel
	{
		public const ushort PanelPid	        = 0x0130;

		#region private constants

		/// <summary>
		/// Endpoint addresses follow the USB rule that bit 0x80 marks an IN (device-to-host)
		/// endpoint, so 0x82 and 0x81 read while 0x02 and 0x01 write.
		/// </summary>
		private const ushort _InEndpoint         = 0x82;
		private const ushort _OutEndPoint        = 0x02;
		private const ushort _InEndpointBulk     = 0x81;
		private const ushort _OutEndPointBulk    = 0x01;

		#endregion

		#region Screen Panel Instance
        /// <summary>
        /// Started in the constructor; it runs ScreenUpdate until Dispose clears
        /// _ScreenUpdateThreadRun.
        /// </summary>
        private System.Threading.Thread _ScreenUpdateThread;
        private bool _ScreenUpdateThreadRun;

        /// <summary>
        /// Auto-reset wake signal for the update thread, set by DrawScreen, SetLayerVisability,
        /// SendScreenBuffer and Dispose. It stays signalled until one wait consumes it, so a Set
        /// made while the thread is sleeping is not lost.
        /// </summary>
        private AutoResetEvent _UpdateScreenEvent = new AutoResetEvent(false);
        private AutoResetEvent _BufferSentEvent = new AutoResetEvent(false);

		/// <summary>
		/// True while an UpdateScreen pass is owed. The drawing and visibility calls set it, each
		/// pass clears it at the start, and a pass sets it again when more than one layer is
		/// waiting.
		/// </summary>
		private bool _RefreshScreen;

		/// <summary>
		/// Last mask sent with ScreenShowScreen; UpdateScreen compares against it so an unchanged
		/// mask is not resent unless a layer also changed.
		/// </summary>
		private byte _VisibleLayerMask;


		public enum LayerVisability 
		{ 
			None = 0,
			Halftone = 1,
			Full = 2 
		}

		/// <summary>
		/// Changed stays true from DrawScreen until SendScreenBuffer copies the buffer out. Only
		/// the first 9600 of the 20000 bytes are ever sent.
		/// </summary>
		private class ScreenLayer
		{ 
			public bool Changed;
			public LayerVisability Visability;
			public byte[] LayerBuffer = new byte[20000];
		}

		/// <summary>
		/// A layer's index picks both its bit pair in the visibility mask and its 9600-byte step in
		/// the cursor value.
		/// </summary>
		private ScreenPanelUsb.ScreenLayer[] _ScreenLayers = new ScreenPanelUsb.ScreenLayer[3];
		
		/// <summary>
		/// Written by the Set methods and by GetProperties replies; CurrentProperties hands out
		/// copies.
		/// </summary>
		private ScreenProperties _Properties = new ScreenProperties();

		#endregion	

		#region public functions

		/// <summary>
		/// class construtor to set defaults
		/// </summary>
		public ScreenPanelUsb()
		{
			_Name = "Screen Panel";

			for (int Layer=0; Layer < _ScreenLayers.Length; Layer++)
				_ScreenLayers[Layer]= new ScreenLayer();


			// Default resolution is 240 wide by 320 high; GetProperties replies never change these
			// two fields.
			_Properties.VerticalResolution = 320;
            _Properties.HorizontalResolution = 240;


			// The thread starts before the constructor returns. Its first pass finds
			// _RefreshScreen false, so it sleeps 200 ms and then blocks on _UpdateScreenEvent
			// until a draw or visibility call.
			_ScreenUpdateThread = new Thread(new ThreadStart(ScreenUpdate));
			
			_ScreenUpdateThread.Name = "Screen Update Thread";
            _ScreenUpdateThreadRun = true;
            _ScreenUpdateThread.Start();				           
		}

		public override void Dispose()
		{
			// Clearing the flag and setting the event lets a thread blocked in WaitOne wake, see
			// the flag and leave its loop. Dispose does not wait for the thread to finish before
			// disposing the base.
			if (_ScreenUpdateThread.IsAlive)
			{
                _ScreenUpdateThreadRun = false;
                _UpdateScreenEvent.Set();
            }
            base.Dispose();
		}  
		        
        public override int PanelType
        {
            get
            {            
                return 80;            
            }             
        }

        public override int InEndpoint
        {
			get { return _InEndpoint;}
        }

		public override int OutEndpoint
        {
			get { return _OutEndPoint;}
		}

		public override int InEndpointBulk
		{
			get { return _InEndpointBulk;}
		}
        
		public override int OutEndpointBulk
        {			
            get { return _OutEndPointBulk;}
		}
        

		/// <summary>
		/// Handles the two screen replies and passes every other command type to the base class.
		/// Each case reads its fields from Data in a fixed order, so the order of reads must match
		/// the reply layout.
		/// </summary>
		protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
		{
			switch (Header.CommandType)
			{
                case ((byte)PanelDefs.ScreenCommand.SendData): // command type
                    {
						// Only an EveReply status leads to a buffer send; any other status drops
						// the packet without reading the offset.
						byte Result = Data.ReadByte();
						if (Result != (byte)LcdError.EveReply)
							return;
						
                        // Two-byte little-endian offset: bytes 0x80, 0x25 give 0x2580 = 9600, and
                        // 9600 / 9600 selects layer 1. These are the cursor values 0, 9600 and
                        // 19200 that UpdateScreen sends. Offsets of 28800 or more give an index of
                        // 3 or above, which SendScreenBuffer ignores.
                        int Packet  = Data.ReadByte() + (Data.ReadByte()<<8);
                        
                        SendScreenBuffer(Packet / (9600));
                    }
                    break;

                case ((byte)PanelDefs.ScreenCommand.GetProperties):
                    {
						// Same lock as CurrentProperties, so a reader never gets a copy with only
						// some of the three values updated.
						lock(_Properties)
						{
							int Value = Data.ReadByte();
							// Contrast is one byte, scaled by TransferTimeout over 255 with
							// integer division: a raw 255 gives exactly TransferTimeout, and a raw
							// 0 gives 0.
							_Properties.Contrast = ((Value * TransferTimeout) / 255);

							// Brightness and lamp intensity are two bytes each, high byte first,
							// unlike the little-endian SendData offset. They are scaled the same
							// way over 1023.
							Value = (Data.ReadByte()<<8) + Data.ReadByte();
							_Properties.Brightness = ((Value * TransferTimeout) / (1023));

							Value = (Data.ReadByte()<<8) + Data.ReadByte();
							_Properties.LampIntensity = ((Value * TransferTimeout) / (1023));
						}
                    }
                    break;      
                
				default :
					base.ProcessPacket(Header,Data);
					break;
            }
        }
      
		/// <summary>
		/// RotateFlip changes the caller's bitmap in place, so passing the same Bitmap again
		/// rotates it once more. The converted data then goes through the byte-array overload with
		/// InvertColour set.
		/// </summary>
		public void DrawScreen(int ScreenId , Bitmap screenImage)
		{
            // Rotate and convert the buffer
			screenImage.RotateFlip(RotateFlipType.Rotate270FlipX);

            BppBitmap Bitmap = new BppBitmap(screenImage);
            Bitmap.InvertColour = true;
			DrawScreen(ScreenId,Bitmap.BppData());
		}       

		/// <summary>
		/// Copies into the chosen layer under the _ScreenLayers lock, marks it changed and wakes
		/// the update thread. Layer ids outside 0..2 are ignored without error. An array longer
		/// than the layer buffer makes CopyTo throw. The device gets the bytes later, through
		/// SendScreenBuffer.
		/// </summary>
		public void DrawScreen(int LayerId,byte[] BitBuffer)
		{
			lock (_ScreenLayers)
			{
				if (LayerId >= 0 && LayerId < _ScreenLayers.Length)
				{
					BitBuffer.CopyTo(_ScreenLayers[LayerId].LayerBuffer,0);

					_ScreenLayers[LayerId].Changed = true;				
					_RefreshScreen = true;

					_UpdateScreenEvent.Set();
				}
			}
		}        

        /// <summary>
        /// Values other than 0, 1 and 2 leave the visibility as it was. They still force a refresh
        /// pass, which sends nothing unless the mask or a layer changed.
        /// </summary>
        public void SetLayerVisability(int LayerId, int Value)
		{
			lock (_ScreenLayers)
			{
				if (LayerId >= 0 && LayerId < _ScreenLayers.Length)
				{
					switch (Value)
					{
						case (0):
							_ScreenLayers[LayerId].Visability = LayerVisability.None;
							break;
						case (1):
							_ScreenLayers[LayerId].Visability = LayerVisability.Halftone;
							break;
						case (2):
							_ScreenLayers[LayerId].Visability = LayerVisability.Full;
							break;
					}

					_RefreshScreen = true;

					_UpdateScreenEvent.Set();
				}
			}
		}

        /// <summary>
        /// Accepts 0 to 1000 and ignores anything else. The raw value is kept in _Properties and
        /// scaled to 0..1023 for the device: 500 becomes 0.5 × 1023 = 511.5, truncated to 511 and
        /// written as 0x01 then 0xFF.
        /// </summary>
        public void SetLampIntensity(float PercentageValue)
        {         
            if (PercentageValue >= 0 && PercentageValue <= 1000)
            {    
                MemoryStream MessageMem = new MemoryStream(64);
		        BinaryWriter MessageData = new BinaryWriter(MessageMem);
		        
                _Properties.LampIntensity = (int)PercentageValue; 

                int LampIntensity = (int)((PercentageValue / 1000) * 1023);
             
                ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.SetLamp, 2);
                MessageData.Write((byte)(LampIntensity>>8));
                MessageData.Write((byte)(LampIntensity));
              
                WriteToPipe(MessageMem);
            }
        }
       
		/// <summary>
		/// Sends a GetProperties request. The reply is decoded in the GetProperties case of
		/// ProcessPacket, which updates _Properties under its lock.
		/// </summary>
		private void RequestProperties()
		{
			// Create the mesasage
            MemoryStream MessageMem = new MemoryStream(64);
			BinaryWriter MessageData = new BinaryWriter(MessageMem);
       
            // Frame the message
            ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.GetProperties, 2);

			WriteToPipe(MessageMem);
		}
		

		/// <summary>
		/// Returns a new copy made under the lock, so later changes by the panel do not show in the
		/// returned object and edits to it do not reach the panel.
		/// </summary>
		public ScreenProperties CurrentProperties
        {
            get
            {
                ScreenProperties retVal;
			    lock(_Properties)
			    {
                    retVal = new ScreenProperties(_Properties);
               }
               return retVal;
            }    		
        }
		#endregion

		#region private functions

		/// <summary>
		/// Each loop runs one UpdateScreen pass and then pauses 200 ms, so there are at most about
		/// five passes a second. It blocks only when no pass is owed. If UpdateScreen set
		/// _RefreshScreen again because a second layer is waiting, the loop goes round without
		/// waiting.
		/// </summary>
		protected void ScreenUpdate()
		{			
			while (_ScreenUpdateThreadRun)
			{				
				UpdateScreen();
				Thread.Sleep(200);
                // If no screen update has been requested sleep until comething fires the update event
                if (_RefreshScreen == false)
                    _UpdateScreenEvent.WaitOne();
			}
		}


		/// <summary>
		/// Builds the visibility mask from all three layers and picks the cursor of the first
		/// changed layer, so only one layer is announced per pass. The layer data itself goes out
		/// through SendScreenBuffer when ProcessPacket gets a SendData reply. That call clears
		/// Changed and sets the event for the next pass.
		/// </summary>
		protected void UpdateScreen()
		{
			int Cursor = -1;
			byte Shift = 0;
			byte LayerMask = 0;
			byte LayerBits = 0;

			// Do we need to refresh the screen
			if (_RefreshScreen == true)
			{
                // Cleared before the scan, so a DrawScreen call made during the pass sets it again
                // and is not lost.
                _RefreshScreen = false;                
			
				// Add up the bits to build the visability data
				foreach (ScreenLayer Layer in _ScreenLayers)
				{
                    if (Layer.Changed == true)
                    { 
                        // Cursor is the offset of the first changed layer: layer 0 gives 0, layer
                        // 1 gives 9600 and layer 2 gives 19200. A later changed layer only re-arms
                        // _RefreshScreen so that a following pass handles it.
                        if (Cursor == -1)
                        { 
                            switch (Shift)
						    {
							    case (0):
								    Cursor = 0;
								    break;
							    case (1):
								    Cursor = 9600;
								    break;
							    case (2):
								    Cursor = 19200;
								    break;
						    }
                        }
                        else
                            _RefreshScreen = true;
                    }

					// Each layer adds two bits: Full gives 01, Halftone 11 and None 00. They move
					// up by 2 and then by 2 more per layer index, so layer 0 uses bits 2–3, layer
					// 1 bits 4–5 and layer 2 bits 6–7, while bits 0–1 stay clear. Example: layer 0
					// Full and layer 1 Halftone give 0x04 | 0x30 = 0x34.
					LayerBits = 0;
					switch (Layer.Visability )
					{
						case (LayerVisability.Halftone):
							LayerBits = 0x03;
							break;
						case (LayerVisability.Full):
							LayerBits = 0x01;
							break;
					}
					LayerBits <<= 2;
			
					LayerMask |= (byte)((LayerBits << Shift * 2));
					Shift++;
				}
		
				// Both commands go out when the mask changed or a layer needs announcing. When
				// only the mask changed, Cursor is still -1 and the ushort cast sends 0xFFFF. Each
				// command waits up to TransferTimeout for _TransferCompleted before the next one
				// is written.
				if (LayerMask != _VisibleLayerMask  || Cursor != -1)
				{
					_VisibleLayerMask = LayerMask;
					ScreenShowScreen(_VisibleLayerMask);
					ScreenSetCursor((ushort)Cursor);
				}					
			}			
		}



		// Send the buffer to the 
		protected void SendScreenBuffer(int LayerId)
		{			
			// check we don't try and overrun the buffer
			if (LayerId < _ScreenLayers.Length)
			{      
				// Only the first 9600 bytes of the layer go out. The copy and the clearing of
				// Changed happen under the same lock as DrawScreen, so a draw made after this copy
				// marks the layer changed again.
				MemoryStream Mem = new MemoryStream(9600);			
                lock (_ScreenLayers)
                {
                    Mem.Write(_ScreenLayers[LayerId].LayerBuffer,0,(9600));
                    _ScreenLayers[LayerId].Changed = false;
                }

                // Single write on the bulk pipe. It then blocks with no timeout until
                // _TransferCompleted is signalled, and afterwards wakes the update thread so it
                // can announce the next changed layer.
                WriteToBulkPipe(Mem);
                _TransferCompleted.WaitOne();                  
                
				// let the update thread know its time to continue
				_UpdateScreenEvent.Set();
			}
		}

		// Set the screen cursor position
		protected bool ScreenSetCursor(ushort Position)
		{
			// Create the mesasage
            MemoryStream Mem = new MemoryStream(64);          
            BinaryWriter MessageData = new BinaryWriter(Mem);

            // Frame the message
            ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.LcdIo, 4);
            // The payload is 4 bytes, matching the header length: 0x46, then the position as a
            // little-endian ushort (BinaryWriter's byte order), then 0x42. The method returns
            // false if TransferTimeout milliseconds pass without _TransferCompleted.
            MessageData.Write((byte)0x46);
			MessageData.Write((ushort)Position);
            MessageData.Write((byte)0x42);

            WriteToPipe(Mem);

			// Wait to see if the data got there.
			return _TransferCompleted.WaitOne(TransferTimeout,false);			
		}

		protected bool ScreenShowScreen(byte Index)
		{
			// Create the mesasage
            MemoryStream Mem = new MemoryStream(64);           		
            BinaryWriter MessageData = new BinaryWriter(Mem);

            // Frame the message
            ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.LcdIo, 2);
            // Two-byte payload: 0x59 followed by the mask built in UpdateScreen. It returns false
            // if _TransferCompleted is not signalled within TransferTimeout.
            MessageData.Write((byte)0x59);
            MessageData.Write((byte)Index);

            WriteToPipe(Mem);
	
			// WAit for the data to get there.
			return _TransferCompleted.WaitOne(TransferTimeout,false);						
		}

		/// <summary>
		/// Adds a properties request to the base version request, so each version query also
		/// refreshes Contrast, Brightness and LampIntensity once the reply is processed.
		/// </summary>
		public override void RequestVersion()
		{
			base.RequestVersion();
			RequestProperties();			
		}

		/// <summary>
		/// Follows the same 0..1000 rule as SetLampIntensity but scales to one byte: 1000 gives
		/// 255, and 500 gives 127.5, truncated to 127. The stored Contrast keeps the 0..1000 value,
		/// while a GetProperties reply replaces it with a value scaled by TransferTimeout.
		/// </summary>
		public void SetContrast(float percentageValue)
		{
			if (percentageValue >= 0 && percentageValue <= 1000)
			{
				MemoryStream MessageMem = new MemoryStream(64);
				BinaryWriter MessageData = new BinaryWriter(MessageMem);

				_Properties.Contrast = (int)percentageValue;
				int Contrast = (int)((percentageValue / 1000) * 255);
				ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.SetContrast, 1);
				MessageData.Write((byte)(Contrast));

				WriteToPipe(MessageMem);
			}
		}

		/// <summary>
		/// Scales 0..1000 to 0..1023 and sends it high byte first; 1000 gives 1023, written as 0x03
		/// then 0xFF.
		/// </summary>
		public void SetBrightness(float percentageValue)
		{
			if (percentageValue >= 0 && percentageValue <= 1000)
			{
				MemoryStream MessageMem = new MemoryStream(64);
				BinaryWriter MessageData = new BinaryWriter(MessageMem);

				_Properties.Brightness = (int)percentageValue;
				int Brightness = (int)((percentageValue / 1000) * 1023);

				ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.SetBrightness, 2);
				MessageData.Write((byte)(Brightness >> 8));
				MessageData.Write((byte)(Brightness));

				WriteToPipe(MessageMem);
			}
		}

		/// <summary>
		/// Maps each strobe state to one fixed parameter set. All of them use StrobeLoHi, intensity
		/// 0 and duration 0xC000, and they differ only in fade steps and wait. Any other state
		/// sends nothing.
		/// </summary>
		public void SetBacklightStrobe(Acw.UsbExpert.ScreenPanel.StrobeStates state)
		{		
			switch (state) 
			{
				case Acw.UsbExpert.ScreenPanel.StrobeStates.Blink :	// L/L.H/H					
					SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates.StrobeLoHi, (0 <<8), 1023, 0x100, 0xC000);
					break;
				case  Acw.UsbExpert.ScreenPanel.StrobeStates.LongPulse :	// H/L
					SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates.StrobeLoHi, (0 <<8), 1, 0x100, 0xC000);					
					break;					
				case Acw.UsbExpert.ScreenPanel.StrobeStates.SinglePulse :	// H/H
					SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates.StrobeLoHi, (0 <<8), 1023, 0xFFFF, 0xC000);					
					break;
			}
		}	
		
		/// <summary>
		/// Nine payload bytes, matching the header length: the state byte, then four 16-bit values,
		/// each written high byte first and cut to 16 bits. Example: a duration of 0xC000 is
		/// written as 0xC0, 0x00.
		/// </summary>
		private void SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates strobeState, int strobeIntensity, int fadeSteps, int wait, int duration)
		{
			MemoryStream MessageMem = new MemoryStream(64);
			BinaryWriter MessageData = new BinaryWriter(MessageMem);
			ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.SetBacklightStrobe,9);

			MessageData.Write((byte)strobeState);

			MessageData.Write((byte)(strobeIntensity >>8));
			MessageData.Write((byte)(strobeIntensity));

			MessageData.Write((byte)(fadeSteps >>8));
			MessageData.Write((byte)(fadeSteps));

			MessageData.Write((byte)(wait >>8));
			MessageData.Write((byte)(wait));

			MessageData.Write((byte)(duration >>8));
			MessageData.Write((byte)(duration));

			WriteToPipe(MessageMem);
		}
       
		#endregion
    }

	/// <summary>
	/// Repeats the layer and update logic for a panel built on FaderKeyPanelUsb. Its buffers are
	/// 9600 bytes, it reverses drawn data, and it sends a buffer as a run of LcdIo row messages on
	/// the normal pipe.
	/// </summary>
	public class ShowSafeScreenPanelUsb : FaderKeyPanelUsb , IScreenPanel
    {    
        /// <summary>
        /// new hides the PanelPid inherited through FaderKeyPanelUsb; code that names the base type
        /// still reads the base constant.
        /// </summary>
        public new const ushort PanelPid         = 0x0220;

        #region private constants

        private const ushort _InEndpoint         = 0x82;
        private const ushort _OutEndPoint        = 0x02;
        private const ushort _InEndpointBulk     = 0x81;
        private const ushort _OutEndPointBulk    = 0x01;
        #endregion

        #region Screen Panel Instance

        private System.Threading.Thread _ScreenUpdateThread;
        private bool _ScreenUpdateThreadRun;

        private AutoResetEvent _UpdateScreenEvent = new AutoResetEvent(false);
        private AutoResetEvent _BufferSentEvent = new AutoResetEvent(false);

        private bool _RefreshScreen;

        private byte _VisibleLayerMask;

        public enum LayerVisability
        {
            None = 0,
            Halftone = 1,
            Full = 2
        }

        private class ScreenLayer
        {
            public bool Changed;
            public LayerVisability Visability;
            /// <summary>
            /// The buffer holds exactly 9600 bytes, so DrawScreen's CopyTo throws for any array
            /// longer than that.
            /// </summary>
            public byte[] LayerBuffer = new byte[9600];
        }

        private ShowSafeScreenPanelUsb.ScreenLayer[] _ScreenLayers = new ShowSafeScreenPanelUsb.ScreenLayer[3];

        private ScreenProperties _Properties = new ScreenProperties();

        #endregion

        #region public functions

        /// <summary>
        /// class construtor to set defaults
        /// </summary>
        public ShowSafeScreenPanelUsb()
        {
            _Name = "ShowSafe Screen Panel";

            // create the layers for the layer buffer
            _Properties.HorizontalResolution = 256;
            _Properties.VerticalResolution = 64;

            for (int Layer = 0; Layer < _ScreenLayers.Length; Layer++)
                _ScreenLayers[Layer] = new ScreenLayer();

            // The final resolution is 256 × 65, because the 64 set above is overwritten here.
            // VerticalResolution is also the number of row messages SendScreenBuffer writes, so
            // changing it changes how much of a buffer is sent.
            _Properties.VerticalResolution = 65;
            _Properties.HorizontalResolution = 256;

            // Starts the update loop before the constructor returns; it blocks on the event until
            // the first draw or visibility call.
            _ScreenUpdateThread = new Thread(new ThreadStart(ScreenUpdate));

            _ScreenUpdateThread.Name = "Screen Update Thread";
            _ScreenUpdateThreadRun = true;
            _ScreenUpdateThread.Start();
        }

        public override void Dispose()
        {
            // Setting the event after clearing the flag wakes a blocked loop so it can exit;
            // Dispose does not wait for it.
            if (_ScreenUpdateThread.IsAlive)
            {
                _ScreenUpdateThreadRun = false;
                _UpdateScreenEvent.Set();
            }
            base.Dispose();
        }

        public override int PanelType
        {
            get
            {
                return 112;
            }
        }

        public override int InEndpoint
        {
            get { return _InEndpoint; }
        }

        public override int OutEndpoint
        {
            get { return _OutEndPoint; }
        }

        public override int InEndpointBulk
        {
            get { return _InEndpointBulk; }
        }

        public override int OutEndpointBulk
        {
            get { return _OutEndPointBulk; }
        }

        /// <summary>
        /// Decodes the same replies as ScreenPanelUsb. Here a SendData reply calls the
        /// message-based SendScreenBuffer, so a buffer can also be sent from this path as well as
        /// from UpdateScreen.
        /// </summary>
        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            switch (Header.CommandType)
            {
                case ((byte)PanelDefs.ScreenCommand.SendData): // command type
                    {
                        byte Result = Data.ReadByte();
                        if (Result != (byte)LcdError.EveReply)
                            return;

                        int Packet = Data.ReadByte() + (Data.ReadByte() << 8);

                        SendScreenBuffer(Packet / (9600));
                    }
                    break;

                case ((byte)PanelDefs.ScreenCommand.GetProperties):
                    {
                        lock (_Properties)
                        {
                            int Value = Data.ReadByte();
                            _Properties.Contrast = ((Value * TransferTimeout) / 255);

                            Value = (Data.ReadByte() << 8) + Data.ReadByte();
                            _Properties.Brightness = ((Value * TransferTimeout) / (1023));

                            Value = (Data.ReadByte() << 8) + Data.ReadByte();
                            _Properties.LampIntensity = ((Value * TransferTimeout) / (1023));
                        }
                    }
                    break;

                default:
                    base.ProcessPacket(Header, Data);
                    break;
            }
        }

        /// <summary>
        /// Rotates the caller's bitmap in place by 180° with an X flip. The byte overload then
        /// reverses the converted bytes as well.
        /// </summary>
        public void DrawScreen(int ScreenId, Bitmap screenImage)
        {
            screenImage.RotateFlip(RotateFlipType.Rotate180FlipX);

            BppBitmap Bitmap = new BppBitmap(screenImage);
            Bitmap.InvertColour = true;
            DrawScreen(ScreenId, Bitmap.BppData());
        }

        public void DrawScreen(int LayerId, byte[] BitBuffer)
        {
            lock (_ScreenLayers)
            {
                if (LayerId >= 0 && LayerId < _ScreenLayers.Length)
                {
                    // Array.Reverse works on the caller's array, so it is left reversed after the
                    // call, and passing the same array again flips it back before copying.
                    Array.Reverse(BitBuffer);

                    BitBuffer.CopyTo(_ScreenLayers[LayerId].LayerBuffer, 0);

                    _ScreenLayers[LayerId].Changed = true;
                    _RefreshScreen = true;

                    _UpdateScreenEvent.Set();
                }
            }
        }

        public void SetLayerVisability(int LayerId, int Value)
        {
            lock (_ScreenLayers)
            {
                if (LayerId >= 0 && LayerId < _ScreenLayers.Length)
                {
                    switch (Value)
                    {
                        case (0):
                            _ScreenLayers[LayerId].Visability = LayerVisability.None;
                            break;
                        case (1):
                            _ScreenLayers[LayerId].Visability = LayerVisability.Halftone;
                            break;
                        case (2):
                            _ScreenLayers[LayerId].Visability = LayerVisability.Full;
                            break;
                    }

                    _RefreshScreen = true;

                    _UpdateScreenEvent.Set();
                }
            }
        }

        private void RequestProperties()
        {
            // Create the mesasage
            MemoryStream MessageMem = new MemoryStream(64);
            BinaryWriter MessageData = new BinaryWriter(MessageMem);

            // Frame the message
            ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.GetProperties, 2);

            WriteToPipe(MessageMem);
        }

        public ScreenProperties CurrentProperties
        {
            get
            {
                ScreenProperties retVal;
                lock (_Properties)
                {
                    retVal = new ScreenProperties(_Properties);
                }
                return retVal;
            }
        }

        #endregion

        #region private functions

        /// <summary>
        /// Pauses only 10 ms between passes, so a pass owed because a second layer is waiting
        /// follows almost at once.
        /// </summary>
        protected void ScreenUpdate()
        {
            while (_ScreenUpdateThreadRun)
            {
                UpdateScreen();

                System.Threading.Thread.Sleep(10);
                // If no screen update has been requested sleep until comething fires the update event
                // this is a message based screen so it needs to be sending lots of messages all the time

                if (_RefreshScreen == false)
                    _UpdateScreenEvent.WaitOne();
            }
        }


        /// <summary>
        /// Uses the same mask and cursor rules as ScreenPanelUsb. It also sends the buffer from
        /// here right after the cursor, so a changed layer reaches the panel without waiting for a
        /// SendData reply.
        /// </summary>
        protected void UpdateScreen()
        {
            int Cursor = -1;
            byte Shift = 0;
            byte LayerMask = 0;
            byte LayerBits = 0;

            // Do we need to refresh the screen
            if (_RefreshScreen == true)
            {
                _RefreshScreen = false;

                // Add up the bits to build the visability data
                foreach (ScreenLayer Layer in _ScreenLayers)
                {
                    // If the data has changed then get ready to send it out
                    if (Layer.Changed == true)
                    {
                        // Cursor values 0, 9600 and 19200 divide back to layer ids 0, 1 and 2 when
                        // the buffer is sent below.
                        if (Cursor == -1)
                        {
                            switch (Shift)
                            {
                                case (0):
                                    Cursor = 0;
                                    break;
                                case (1):
                                    Cursor = 9600;
                                    break;
                                case (2):
                                    Cursor = 9600 * 2;
                                    break;
                            }
                        }
                        else
                            _RefreshScreen = true;
                    }
                    // Same bit layout as ScreenPanelUsb, with two bits per layer starting at bit
                    // 2; layer 2 Full alone gives 0x01 << 2 << 4 = 0x40.
                    LayerBits = 0;
                    switch (Layer.Visability)
                    {
                        case (LayerVisability.Halftone):
                            LayerBits = 0x03;
                            break;
                        case (LayerVisability.Full):
                            LayerBits = 0x01;
                            break;
                    }
                    LayerBits <<= 2;

                    LayerMask |= (byte)((LayerBits << Shift * 2));
                    Shift++;
                }
                // If the show status on screen has changed or we need to send a new 
                // buffer to the panel then send messages to activate it

                if (LayerMask != _VisibleLayerMask || Cursor != -1)
                {
                    // When only the mask changed, Cursor is -1: the cursor command carries 0xFFFF
                    // and layer 0's buffer is sent.
                    _VisibleLayerMask = LayerMask;
                    ScreenShowScreen(_VisibleLayerMask);
                    ScreenSetCursor((ushort)Cursor);
                    // The changed layer's buffer is sent after the cursor, or layer 0's when only the mask changed.
                    SendScreenBuffer(Cursor == -1 ? 0 : Cursor / 9600);
                }
            }
        }



        // Send the buffer to the 
        protected void SendScreenBuffer(int LayerId)
        {
            // check we don't try and overrun the buffer
            if (LayerId < _ScreenLayers.Length)
            {

                // One message per row, up to VerticalResolution (65 by default). Each message has
                // a header declaring 33 bytes, the 0xFF byte, the 32 bytes at i × 32, and then 27
                // bytes from the start of the buffer. Row 64 reads bytes 2048–2079, so 65 rows
                // cover 2080 of the 9600 bytes. The 59-per-message capacity is only a starting
                // size, since MemoryStream grows as needed.
                int messageCount = _Properties.VerticalResolution;
                MemoryStream Mem = new MemoryStream(messageCount * 59);
                BinaryWriter MessageData = new BinaryWriter(Mem);

                lock (_ScreenLayers)
                {
                    for (int i = 0; i < messageCount; ++i)
                    {
                        ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.LcdIo, 33);
                        MessageData.Write((byte)0xFF); // controller
                        MessageData.Write(_ScreenLayers[LayerId].LayerBuffer, i * 32, 32);
                        MessageData.Write(_ScreenLayers[LayerId].LayerBuffer, 0, 27);
                    }
                    // Cleared inside the lock once every row is copied, so a later DrawScreen
                    // marks the layer for another send.
                    _ScreenLayers[LayerId].Changed = false;
                }

                // All rows go out in one write on the normal pipe. The call then blocks without a
                // timeout until _TransferCompleted is signalled.
                WriteToPipe(Mem);
                _TransferCompleted.WaitOne();

                // let the update thread know its time to continue
                _UpdateScreenEvent.Set();
            }
        }

        // Set the screen cursor position
        protected bool ScreenSetCursor(ushort Position)
        {
            // Create the mesasage
            MemoryStream Mem = new MemoryStream(64);
            BinaryWriter MessageData = new BinaryWriter(Mem);

            // Frame the message
            ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.LcdIo, 4);
            // Same 4-byte cursor payload as ScreenPanelUsb: 0x46, a little-endian ushort and 0x42.
            MessageData.Write((byte)0x46);
            MessageData.Write((ushort)Position);
            MessageData.Write((byte)0x42);

            WriteToPipe(Mem);

            // Wait to see if the data got there.
            return _TransferCompleted.WaitOne(TransferTimeout, false);
        }

        protected bool ScreenShowScreen(byte Index)
        {
            // Create the mesasage
            MemoryStream Mem = new MemoryStream(64);
            BinaryWriter MessageData = new BinaryWriter(Mem);

            // Frame the message
            ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.LcdIo, 2);
            // Same show command: 0x59 followed by the layer mask.
            MessageData.Write((byte)0x59);
            MessageData.Write((byte)Index);

            WriteToPipe(Mem);

            // WAit for the data to get there.
            return _TransferCompleted.WaitOne(TransferTimeout, false);
        }

        /// <summary>
        /// Each version request also asks for properties, whose reply fills _Properties in
        /// ProcessPacket.
        /// </summary>
        public override void RequestVersion()
        {
            base.RequestVersion();
            RequestProperties();
        }

        /// <summary>
        /// Scales 0..1000 to one byte, so 250 gives 63.75, truncated to 63; values outside the
        /// range are ignored.
        /// </summary>
        public void SetContrast(float percentageValue)
        {
            if (percentageValue >= 0 && percentageValue <= 1000)
            {
                MemoryStream MessageMem = new MemoryStream(64);
                BinaryWriter MessageData = new BinaryWriter(MessageMem);

                _Properties.Contrast = (int)percentageValue;
                int Contrast = (int)((percentageValue / 1000) * 255);
                ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.SetContrast, 1);
                MessageData.Write((byte)(Contrast));

                WriteToPipe(MessageMem);
            }
        }

        /// <summary>
        /// Scales 0..1000 to 0..1023, written high byte first; 1000 gives 0x03, 0xFF.
        /// </summary>
        public void SetBrightness(float percentageValue)
        {
            if (percentageValue >= 0 && percentageValue <= 1000)
            {
                MemoryStream MessageMem = new MemoryStream(64);
                BinaryWriter MessageData = new BinaryWriter(MessageMem);

                _Properties.Brightness = (int)percentageValue;
                int Brightness = (int)((percentageValue / 1000) * 1023);

                ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.SetBrightness, 2);
                MessageData.Write((byte)(Brightness >> 8));
                MessageData.Write((byte)(Brightness));

                WriteToPipe(MessageMem);
            }
        }

        /// <summary>
        /// These parameter sets differ from ScreenPanelUsb's: Blink uses fade 1023 and wait 0xFFFF,
        /// LongPulse fade 1023 and wait 0x100, and SinglePulse fade 1 and wait 0x100.
        /// </summary>
        public void SetBacklightStrobe(Acw.UsbExpert.ScreenPanel.StrobeStates state)
        {
            switch (state)
            {
                case Acw.UsbExpert.ScreenPanel.StrobeStates.Blink:	// L/L.H/H					
                    SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates.StrobeLoHi, (0 << 8), 1023, 0xFFFF, 0xC000);
                    break;
                case Acw.UsbExpert.ScreenPanel.StrobeStates.LongPulse:	// H/L
                    SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates.StrobeLoHi, (0 << 8), 1023, 0x100, 0xC000);
                    break;
                case Acw.UsbExpert.ScreenPanel.StrobeStates.SinglePulse:	// H/H
                    SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates.StrobeLoHi, (0 << 8), 1, 0x100, 0xC000);
                    break;
            }
        }

        /// <summary>
        /// Same nine-byte layout as in ScreenPanelUsb: the state byte, then four 16-bit values,
        /// each high byte first.
        /// </summary>
        private void SetBacklightStrobeEx(PanelDefs.ScreenStrobeStates strobeState, int strobeIntensity, int fadeSteps, int wait, int duration)
        {
            MemoryStream MessageMem = new MemoryStream(64);
            BinaryWriter MessageData = new BinaryWriter(MessageMem);
            ConstructPacketHeader(MessageData, (byte)PanelDefs.ScreenCommand.SetBacklightStrobe, 9);

            MessageData.Write((byte)strobeState);

            MessageData.Write((byte)(strobeIntensity >> 8));
            MessageData.Write((byte)(strobeIntensity));

            MessageData.Write((byte)(fadeSteps >> 8));
            MessageData.Write((byte)(fadeSteps));

            MessageData.Write((byte)(wait >> 8));
            MessageData.Write((byte)(wait));

            MessageData.Write((byte)(duration >> 8));
            MessageData.Write((byte)(duration));

            WriteToPipe(MessageMem);
        }
        #endregion
    }

}
