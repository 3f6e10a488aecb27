/*
 * Acts as the hub between USB panel hardware and the services that publish panel data to clients.
 * The constructor builds a table that maps each product ID and interface number to a panel class,
 * and sets up the publishers and the USB device manager; it then waits for Start. When a device
 * attaches, its key is looked up, a panel object is created and wired to the publishers, and the
 * panel is recorded by device ID and later by panel ID. Incoming publisher events and the public
 * methods look a panel up by either ID and forward to it, catching and logging errors. A watchdog
 * thread pulses every panel until Stop ends it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using System.Threading.Tasks;
using Weltezo.General.ExceptionHandling;
using Weltezo.General.Utilities;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.AbstractPanels;
using Weltezo.UsbExpert.Exceptions;
using UsbPanels = Weltezo.UsbExpert.UsbPanels;
using Panels = Weltezo.UsbExpert.Panels;
using Weltezo.UsbExpert.Proxies;
using Weltezo.UsbExpert.Publishers;
using Weltezo.WinUSB;
using Weltezo.WinUSB.Framework;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.Branolia.UsbExpert.Midi;
using Weltezo.Branolia.UsbExpert.Ups;
using Weltezo.Branolia.UsbExpert.Boot;
using Weltezo.Branolia.UsbExpert.Audio;

namespace Weltezo.UsbExpert
{
	/// <summary>
	/// Every lookup of the two panel tables and of the virtual-panel table is done while locking
	/// the panels dictionary. LED levels, fader moves and watchdog pulses take syncPulse instead,
	/// so they never run at the same time as one another.
	/// </summary>
	public class PanelManager
	{
		/// <summary>
		/// Every attached panel, keyed by DeviceId, which is the hash code of its UsbDevice. Its
		/// instance also serves as the lock for panelIdTable and virtualPanels.
		/// </summary>
		private readonly Dictionary<int, Panels.PanelBase> panels;

		private UsbDeviceManager usbManager;
		/// <summary>
		/// Maps a ToInt key (product ID in the low 16 bits, interface number above them) to the
		/// panel class created on attach.
		/// </summary>
		private Dictionary<int, Type> panelTable;
		/// <summary>
		/// Panels keyed by the PanelId the hardware reports. Only panels with a non-zero PanelId
		/// that arrived first for that ID are in here, so a panel can be in panels without being
		/// reachable by PanelId.
		/// </summary>
		private Dictionary<int, Panels.PanelBase> panelIdTable;
		/// <summary>
		/// Panel descriptions added by callers with no USB device behind them, keyed by DeviceId
		/// and only ever sent to the hub publisher.
		/// </summary>
		private Dictionary<int, PanelInformation> virtualPanels;

		private Thread watchdogThread;
		/// <summary>
		/// Signalled by Watchdog when its loop ends, so that Stop can block until the watchdog
		/// thread has really finished.
		/// </summary>
		private AutoResetEvent abortEvent;
		/// <summary>
		/// True while the watchdog loop should keep running. Start sets it and Stop clears it.
		/// </summary>
		private bool abort;
		/// <summary>
		/// Serialises watchdog pulses against LED level writes and motor fader moves.
		/// </summary>
		private readonly object syncPulse;

		/// <summary>
		/// Device attach and detach handling is queued onto worker, off the USB manager's event
		/// thread.
		/// </summary>
		protected InvokeQueue worker;
		/// <summary>
		/// Hub disconnect notices for removed panels are queued onto this queue, so they never run
		/// inside the panels lock.
		/// </summary>
		protected InvokeQueue publishWorker;

		private AcwHubPublisher hubPublisher;
		private AcwPanelPublisher panelPublisher;
		private AcwLedPublisher ledPublisher;
		private AcwScreenPublisher screenPublisher;
		private AcwMidiPublisher midiPublisher;
		private AcwDmxPublisher dmxPublisher;
		private AcwBootPublisher bootPublisher;
		private AcwUpsPublisher upsPublisher;
		private AcwEdidPublisher edidPublisher;
		private AcwAudioPublisher audioPublisher;
		/// <summary>
		/// Every publisher listens on this TCP port and also on a named pipe with the same path.
		/// </summary>
		public const int TcpWcfPort = 818;
		private ProxyManager proxyManager;

		//*****************************************************************
		public PanelManager()
		{
			// The dictionaries are created here, before BuildPanelTable and the USB manager use
			// them.
			panelTable = new Dictionary<int, Type>();
			panelIdTable = new Dictionary<int, Panels.PanelBase>();
			virtualPanels = new Dictionary<int, PanelInformation>();
			// Created unsignalled; Stop resets it again before each wait.
			abortEvent = new AutoResetEvent(false);
			syncPulse = new object();
			worker = new InvokeQueue();
			publishWorker = new InvokeQueue();
			screenPublisher = new AcwScreenPublisher();
			panels = new Dictionary<int, Panels.PanelBase>();
			// Failures inside queued attach, detach or publish work are only logged; they do not
			// stop the queues.
			worker.UnhandledException += OnUnhandledException;
			publishWorker.UnhandledException += OnUnhandledException;

			// Most publishers receive this manager so they can call back into its public methods.
			// The LED publisher does not, and the screen publisher was created above.
			hubPublisher = new AcwHubPublisher(this);
			panelPublisher = new AcwPanelPublisher(this);
			ledPublisher = new AcwLedPublisher();
			midiPublisher = new AcwMidiPublisher(this);
			dmxPublisher = new AcwDmxPublisher(this);
			bootPublisher = new AcwBootPublisher(this);
			upsPublisher = new AcwUpsPublisher(this);
			edidPublisher = new AcwEdidPublisher(this);
			audioPublisher = new AcwAudioPublisher(this);
			// Goes through the ProxyManager property setter, which only stores the value.
			ProxyManager = new ProxyManager()
			{
				Hub = hubPublisher,
				Panel = panelPublisher,
				Leds = ledPublisher,
				Midi = midiPublisher,
				Dmx = dmxPublisher,
				Boot = bootPublisher,
				Ups = upsPublisher,
				Edid = edidPublisher
			};

			// Registers a key for each panel type with AcwSigning. OnPanelTouch later signs key
			// presses with the sending panel's runtime type.
			AcwSigning.OpenKey(typeof(PresetPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(PlaybackPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(ProgramPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(MasterPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(Panels.TouchProgramPanelUsb), "<signing-key-2>");
			AcwSigning.OpenKey(typeof(Panels.TigerIIProgramPanelUsb), "<signing-key-2>");
			AcwSigning.OpenKey(typeof(Panels.TigerTouchWingPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(Panels.TitanMobileWingPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(UsbPanels::SapphireFaderPanel), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(UsbPanels::SapphireSmptePanel), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(Panels.QuartzMainPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(Panels.QuartzDmxPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(Panels.QuartzAuxiliaryPanelUsb), "<signing-key-1>");
			AcwSigning.OpenKey(typeof(Panels.ArenaAuxiliaryPanelUsb), "<signing-key-1>");
			// The table must exist before the USB manager is started, because Start passes its
			// keys on as the devices to watch.
			BuildPanelTable();
			// The USB manager is created and its attach and detach events are hooked here, but no
			// device is reported until Start calls usbManager.Start.
			usbManager = new WinUsbManager(Guid.Parse("3cda086b-2b40-3ac0-4b9a-9a054bffed06"));
			usbManager.DeviceAttached += OnDeviceAttachedEvent;
			usbManager.DeviceDetached += OnDeviceDetatchedEvent;
		}

		//*****************************************************************
		private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Used by both invoke queues. The exception object is cast with as, so a thrown object
			// that is not an Exception reaches the log as null.
			ExceptionManager.LogException(e.ExceptionObject as Exception, TraceEventType.Error);
		}

		//*****************************************************************
		private void BuildPanelTable()
		{
			// Cleared first so the table can be rebuilt. Add throws on a duplicate key, so each
			// product ID and interface pair may appear only once.
			panelTable.Clear();
			// A bare product ID is the same value ToInt produces for interface 0. For example,
			// 0x0100 matches only a device with interface number 0.
			panelTable.Add(0x0100, typeof(PresetPanelUsb));
			panelTable.Add(0x0110, typeof(PlaybackPanelUsb));
			panelTable.Add(0x0140, typeof(MasterPanelUsb));
			panelTable.Add(0x0120, typeof(ProgramPanelUsb));
			panelTable.Add(0x0130, typeof(Panels.ScreenPanelUsb));
			panelTable.Add(0x0220, typeof(Panels.ShowSafeScreenPanelUsb));
			panelTable.Add(0x0160, typeof(UsbPanels.ExpertDmxPanel));
			panelTable.Add(0x0210, typeof(BootPanelUsb));
			panelTable.Add(0x02C0, typeof(UsbPanels.HidBootPanel));
			panelTable.Add(0x0250, typeof(Panels.TouchProgramPanelUsb));
			panelTable.Add(0x0340, typeof(Panels.TigerTouchWingPanelUsb));
			panelTable.Add(0x0320, typeof(Panels.TitanMobileWingPanelUsb));
			panelTable.Add(0x02A0, typeof(UsbPanels.SapphireFaderPanel));
			// Entries built with ToInt separate the interfaces of one product. 0x02F0 maps to one
			// class on interface 0 and to another on interface 1.
			panelTable.Add(ToInt(0x02D0, 0), typeof(Panels.UpsPanelUsb));
			panelTable.Add(ToInt(0x0390, 0), typeof(Panels.UpsDCPanel));
			panelTable.Add(0x02C1, typeof(UsbPanels.SapphireBootPanel));
			panelTable.Add(ToInt(0x02F0, 1), typeof(UsbPanels.SapphireDmxPanel));
			panelTable.Add(ToInt(0x02F0, 0), typeof(UsbPanels.SapphireSmptePanel));
			panelTable.Add(0x02E0, typeof(UsbPanels.SecurityKeyPanel));
			panelTable.Add(ToInt(0x0300, 0), typeof(UsbPanels.InfinityEdidPanel));
			panelTable.Add(ToInt(0x0310, 0), typeof(UsbPanels.InfinityDsbPanel));
			panelTable.Add(0x0330, typeof(Panels.TigerIIProgramPanelUsb));
			panelTable.Add(0x0294, typeof(Panels.QuartzMainPanelUsb));
			panelTable.Add(ToInt(0x0294, 2), typeof(Panels.QuartzDmxPanelUsb));
			panelTable.Add(0x0350, typeof(Panels.QuartzAuxiliaryPanelUsb));
			panelTable.Add(ToInt(0x0400, 1), typeof(Panels.ArenaAuxiliaryPanelUsb));
			panelTable.Add(0x0410, typeof(Panels.TitanNetSwitchPanel));
			panelTable.Add(ToInt(0x0430, 0), typeof(UsbPanels.AiQ3AuxilaryPanel));
			panelTable.Add(ToInt(0x0430, 1), typeof(UsbPanels.AiQ3SmptePanel));
		}

		//*****************************************************************
		private int ToInt(UInt16 PID, UInt32 Interface)
		{
			// Puts the interface number in bits 16 and up, above the 16-bit product ID. Example:
			// ToInt(0x02F0, 1) = 0x02F0 + (1 << 16) = 0x102F0, while ToInt(0x02F0, 0) = 0x02F0.
			// Only the low 16 bits of Interface are kept.
			return PID + ((UInt16)Interface << 16);
		}

		//*************************************************************
		internal Dictionary<int, Panels.PanelBase> Panels
		{
			// Returns the live dictionary itself, not a copy, so callers must lock it as this
			// class does.
			get { return panels; }
		}

		//*****************************************************************
		public void Start(Action publishersOpen = null)
		{
			try
			{
				// Calls must follow this order: static event hooks, publishers, the optional
				// callback, USB manager, then the watchdog. Any exception stops the sequence and
				// undoes it through Stop.
				ExceptionManager.Manager.RecordException(new AvoLifecycleLogEntry(ApplicationLifecycleEvents.Trace, "Starting to open ACW USB panels"));

				// These are static events on the publisher classes, so the handlers are attached
				// through the type rather than through the instances created in the constructor.
				AcwHubPublisher.OnPanelRefresh += OnPanelRefresh;
				AcwLedPublisher.OnLedLevel += NewLedLevel;
				AcwLedPublisher.OnLedOnOff += NewLedOnOff;
				AcwLedPublisher.OnLedColour += NewLedColour;
				AcwScreenPublisher.OnDrawScreen += NewScreenImage;
				AcwScreenPublisher.OnBrightness += NewBrightness;
				AcwScreenPublisher.OnContrast += NewContrast;
				AcwScreenPublisher.OnStrobe += NewBacklightStrobe;
				AcwScreenPublisher.OnLayerVisibility += NewLayerVisibility;
				AcwScreenPublisher.OnLampIntensity += NewLampRate;
				AcwScreenPublisher.OnRequestProperties += OnScreenProperties;

				// Each publisher is given two base addresses. On failure the exception goes to the
				// catch blocks below.
				hubPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwHub"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwHub", TcpWcfPort))
				});

				panelPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwFaderPanel"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwFaderPanel", TcpWcfPort)) 
				});

				ledPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwLeds"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwLeds", TcpWcfPort)) 
				});

				screenPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwScreen"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwScreen", TcpWcfPort)) 
				});

				dmxPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwDmx"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwDmx", TcpWcfPort)) 
				});

				midiPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwMidi"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwMidi", TcpWcfPort)) 
				});

				bootPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwBoot"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwBoot", TcpWcfPort)) 
				});

				upsPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwUps"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwUps", TcpWcfPort)) 
				});

				edidPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwEdid"),
					new Uri(string.Format("net.tcp://localhost:{0}/AcwEdid", TcpWcfPort)) 
				});

				audioPublisher.Start(new Uri[] 
				{ 
					new Uri("net.pipe://localhost/AcwAudio"), 
					new Uri(string.Format("net.tcp://localhost:{0}/AcwAudio", TcpWcfPort)) 
				});

				ExceptionManager.Manager.RecordException(new AvoLifecycleLogEntry(ApplicationLifecycleEvents.Trace, "Starting to open ACW USB panels"));

				// Publishers are started before the USB manager so that attach events coming from
				// already-present devices have open endpoints to publish to; publishersOpen lets the
				// caller subscribe first (the service's activity log).
				if (publishersOpen != null)
					publishersOpen();
				// Passes every key from the panel table, so the manager knows which product ID and
				// interface pairs to report. Devices that are already present then arrive through
				// OnDeviceAttachedEvent.
				usbManager.Start(panelTable.Keys);

				// The watchdog is started last, so it only pulses panels that attach after this
				// point.
				watchdogThread = new Thread(Watchdog);
				watchdogThread.Name = "USB panel watchdog";
				// Set before the thread starts, because the Watchdog loop exits at once if abort
				// is false.
				abort = true;
				watchdogThread.Start();
			}
			catch (Weltezo.WinUSB.Framework.UsbSystemException e)
			{
				// A USB system failure is logged, the partial start is undone, and the message is
				// then exposed through the hub publisher's WindriverStatus.
				ExceptionManager.LogException(e, TraceEventType.Error);
				Stop();

				// Stored after Stop returns, so the hub publisher still carries the error text
				// once the start has been undone.
				this.hubPublisher.WindriverStatus = e.Message;
			}
			catch (Exception e)
			{
				// Any other failure gets the same logging and Stop, but WindriverStatus is left
				// unchanged.
				ExceptionManager.LogException(e, TraceEventType.Error);
				Stop();
			}			
		}

		//*****************************************************************
		private void OnPanelRefresh(UsbPanelItem e)
		{
			// A hub refresh request is resolved by PanelId. RefreshPanel ignores it unless the
			// panel is a FaderKeyPanelUsb.
			this.RefreshPanel(e.PanelId);
		}

		//*****************************************************************
		private void NewScreenImage(ScreenImage e)
		{
			try
			{
				// Screen commands that name a panel which is not a screen panel, or which is not
				// registered by PanelId, are dropped without any error.
				var panel = this.FindPanel(e.PanelId) as Panels.IScreenPanel;
				if (panel != null && e.Image != null)
				{
					// The received image is turned into a local bitmap that only lives for this
					// call, and is disposed once DrawScreen returns.
					using (var bmp = AcwBitmap.LocalBitmap(e.Image))
					{
						panel.DrawScreen(e.ItemId, e.LayerIndex, bmp);
					}
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void OnScreenProperties(UsbPanelItem e)
		{
			try
			{
				var panel = this.FindPanel(e.PanelId) as Panels.IScreenPanel;
				if (panel != null)
				{
					// Each screen description is stamped with the requested PanelId before it is
					// published, so clients can match the reply to their request.
					var screens = panel.CurrentProperties;
					screens.ForEach(item => item.PanelId = e.PanelId);
					this.screenPublisher.NewProperties(screens);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void NewLampRate(PanelItemLevel e)
		{
			try
			{
				// A pattern match is used here, so panels that do not implement ILampControl are
				// skipped without error.
				if (this.FindPanel(e.PanelId) is ILampControl panel)
				{
					panel.SetLampIntensity(e.Level);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void NewLayerVisibility(PanelItemValue e)
		{
			try
			{
				// Layer visibility needs the concrete ScreenPanelUsb class, not just IScreenPanel,
				// so other screen panel types ignore this request.
				var panel = this.FindPanel(e.PanelId) as Panels.ScreenPanelUsb;
				if (panel != null)
				{
					panel.SetLayerVisability(e.ItemId, e.Value);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void NewBacklightStrobe(ScreenStrobe e)
		{
			try
			{
				var panel = this.FindPanel(e.PanelId) as Panels.IScreenPanel;
				if (panel != null)
				{
					panel.SetBacklightStrobe(e.ItemId, e.Strobe);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void NewContrast(PanelItemLevel e)
		{
			try
			{
				var panel = this.FindPanel(e.PanelId) as Panels.IScreenPanel;
				if (panel != null)
				{
					panel.SetContrast(e.ItemId, e.Level);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void NewBrightness(PanelItemLevel e)
		{
			try
			{
				var panel = this.FindPanel(e.PanelId) as Panels.IScreenPanel;
				if (panel != null)
				{
					panel.SetBrightness(e.ItemId, e.Level);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void NewLedOnOff(List<LedValue> e)
		{
			try
			{
				// The whole list shares one try block, so an exception on one LED skips every LED
				// after it in the same message.
				foreach (var led in e)
				{
					// The panel is resolved through FindPanel(LedValue), by DeviceId when one is
					// set and otherwise by PanelId.
					var panel = FindPanel(led);
					if (panel is Panels.FaderKeyPanelUsb)
					{
						// Value 0 calls BinaryLedOnOff with (false, false), 1 with (true, false)
						// and 2 with (true, true). Any other value is ignored.
						switch (led.Value)
						{
							case 0:
								((Panels.FaderKeyPanelUsb)panel).BinaryLedOnOff(led.ItemId, false, false);
								break;

							case 1:
								((Panels.FaderKeyPanelUsb)panel).BinaryLedOnOff(led.ItemId, true, false);
								break;

							case 2:
								((Panels.FaderKeyPanelUsb)panel).BinaryLedOnOff(led.ItemId, true, true);
								break;
						}
					}
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private Panels.PanelBase FindPanel(LedValue e)
		{
			Panels.PanelBase panel;
			// Prefers the device-ID table, which holds every attached panel. The PanelId table
			// only holds panels whose ID has been registered.
			if (e.HasDeviceId())
			{
				panel = this.FindPanelByDeviceId(e.DeviceId);
			}
			else
			{
				panel = this.FindPanel(e.PanelId);
			}

			return panel;
		}

		//*****************************************************************
		private void NewLedColour(List<LedColour> colours)
		{
			try
			{
				foreach (var led in colours)
				{
					var panel = this.FindPanel(led);
					if (panel != null)
					{
						panel.LedColour(led);
					}
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private Panels.FaderKeyPanelUsb FindPanel(LedColour e)
		{
			Panels.FaderKeyPanelUsb panel;
			// Same device-ID-first lookup as the LedValue overload, but the result is narrowed to
			// FaderKeyPanelUsb. Panels of any other type come back null, and NewLedColour skips
			// them.
			if (e.HasDeviceId())
			{
				panel = this.FindPanelByDeviceId(e.DeviceId) as Panels.FaderKeyPanelUsb;
			}
			else
			{
				panel = this.FindPanel(e.PanelId) as Panels.FaderKeyPanelUsb;
			}

			return panel;
		}

		//*****************************************************************
		private void NewLedLevel(List<LedValue> e)
		{
			try
			{
				foreach (var led in e)
				{
					SetLed(led);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************************
		private void SetLed(LedValue e)
		{
			// Takes syncPulse so that a level write never overlaps a watchdog pulse to the same
			// panel.
			lock (syncPulse)
			{
				var panel = FindPanel(e);
				if (panel is Panels.FaderKeyPanelUsb)
				{
					((Panels.FaderKeyPanelUsb)panel).LedLevel(e.ItemId, e.Value);
				}
			}
		}

		//************************************************************
		public List<DmxPortInformation> DmxPorts
		{
			get
			{
				// Builds a fresh list on each read. It only walks panelIdTable, so DMX panels
				// without a registered PanelId contribute no ports.
				List<DmxPortInformation> ports = new List<DmxPortInformation>();
				foreach (var p in panelIdTable.Values)
				{
					if (p is DmxPanelUsb dmxPanel)
					{
						// Asks for DmxPorts ports per panel. GetPort returns null for any index at
						// or beyond DmxPortStatus.Count, and that null is added to the list as it
						// is.
						for (int i = 0; i < dmxPanel.DmxPorts; i++)
						{
							ports.Add(GetPort(dmxPanel, i));
						}
					}
				}

				return ports;
			}
		}

		//*****************************************************************
		public DmxPortInformation GetDmxPort(int panelId, int portId)
		{
			try
			{
				if (this.FindPanel(panelId) is DmxPanelUsb panel)
				{
					return GetPort(panel, portId);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}

			return null;
		}

		//*****************************************************************
		private DmxPortInformation GetPort(DmxPanelUsb panel, int i)
		{
			DmxPortInformation port = null;
			// The bounds check makes an out-of-range port ID return null instead of throwing.
			if (i < panel.DmxPortStatus.Count)
			{
				// Returns the panel's own status object, not a copy, after writing the panel's
				// DeviceId and PanelId into it.
				port = panel.DmxPortStatus[i];
				port.DeviceId = panel.DeviceId;
				port.PanelId = panel.PanelId;
			}

			return port;
		}

		//*****************************************************************
		public void SendDmx(int panelId, int portId, Guid streamId, int startAddress, byte[] data, int priority)
		{
			try
			{
				// Each DMX, RDM and MIDI method below works the same way: resolve by PanelId, act
				// only when the panel is a DmxPanelUsb, and otherwise do nothing. Exceptions are
				// logged and not passed to the caller.
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetDmx(streamId, portId, startAddress, data, priority);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void PulseDmx(int panelId, int portId, Guid streamId)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).PulseDmx(streamId, portId);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SendRdm(int panelId, int portId, byte[] data)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SendRdm(portId, data);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetPortStateTx(int panelId, int portId, byte frameCount, short frameSize, short listenTime)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetPortStateTx(portId, frameCount, frameSize, listenTime);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}
		//*****************************************************************
		public void SetBreakLength (int panelId, int portId, short value)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetBreakLength(portId, value);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetMarkAfterBreakLength(int panelId, int portId, short value)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetMarkAfterBreakLength(portId, value);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetExtraStopBit(int panelId, int portId, short value)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetExtraStopBit(portId, value);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}
	
		//*****************************************************************
		public void SetRdmBreak(int panelId, int portId, short value)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetRdmBreak(portId, value);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetRdmTimeout(int panelId, int portId, short value)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetRdmTimeout(portId, value);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetRdmMaxResponseWindow(int panelId, int portId, short value)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetRdmMaxResponseWindow(portId, value);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetMergeMethod(int panelId, int portId, DmxMergeMethod type)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetMergeMethod(portId, type);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void StartRdmDiscovery (int panelId, int portId, UInt16 manufacturerId, UInt32 deviceId, byte endpointId, bool fullDiscovery)
		{
			try
			{
				// Discovery, RDM enable and port identify use as with a null check, which has the
				// same effect as the is tests used elsewhere.
				var panel = FindPanel(panelId) as DmxPanelUsb;
				if (panel != null)
				{
					panel.StartDiscovery (portId, manufacturerId, deviceId, endpointId, fullDiscovery);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException (e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void EnableRdm (int panelId, int portId, bool enabled)
		{
			try
			{
				var panel = FindPanel (panelId) as DmxPanelUsb;
				if (panel != null) 
				{
					panel.EnableRdm (portId, enabled);
				}
			} 
			catch (Exception e)
			{
				ExceptionManager.LogException (e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void IdentifyPort (int panelId, int portId, bool identifyOn)
		{
			try
			{
				var panel = FindPanel (panelId) as DmxPanelUsb;
				if (panel != null)
				{
					panel.IdentifyPort (portId, identifyOn);
				}
			} 
			catch (Exception e)
			{
				ExceptionManager.LogException (e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetTimecode(int panelId, MidiTime time)
		{
			try
			{
				// The MIDI timecode calls also go to DmxPanelUsb, because the MIDI events are
				// wired only on that class in OnDeviceAttached.
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetMidiTimecode(time);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetTimecodeFrameRate(int panelId, int frameRate)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetMidiTimecodeFrameRate(frameRate);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetStartTimecode(int panelId, MidiTime time)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetMidiStartTimecode(time);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetStopTimecode(int panelId, MidiTime time)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetMidiStopTimecode(time);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SetLoopTimecode(int panelId, bool loop)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SetMidiLoopTimecode(loop);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void StopTimecode(int panelId)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).StopMidiTimecode();
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void StartTimecode(int panelId)
		{
			try
			{
				var panel = FindPanel(panelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).StartMidiTimecode();
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SendMidiCommand(MidiCommand command) 
		{
			try
			{
				var panel = FindPanel(command.PanelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SendMidiCommand(command);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void SendMidiData(MidiData data) 
		{
			try
			{
				var panel = FindPanel(data.PanelId);
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).SendMidiData(data.Data);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void AssignPanelIndex(int deviceId, int index)
		{
			// Searches by DeviceId with a linear scan of the values under the lock. SetPanelIndex
			// is called after the lock is released, and only on a boot panel.
			Panels.PanelBase foundPanel = null;
			try
			{
				lock (this.Panels)
				{
					foreach (var p in this.Panels.Values)
					{
						if (p.DeviceId == deviceId)
						{
							foundPanel = p;
							break;
						}
					}
				}

				if (foundPanel is UsbPanels.BootPanelBase)
				{
					((UsbPanels.BootPanelBase)foundPanel).SetPanelIndex(index);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void EraseSoftware(int deviceId)
		{
			try
			{
				var panel = FindPanelByDeviceId(deviceId);
				if (panel is UsbPanels.HidBootPanel)
				{
					((UsbPanels.HidBootPanel)panel).EraseSoftware();
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************************
		public void ProgramSoftware(ProgramInformation software)
		{
			// Runs on the thread pool, so the caller returns at once. Progress, completion and
			// failure come back through the boot panel events wired in OnDeviceAttached.
			ThreadPool.QueueUserWorkItem(
				(e) =>
				{
					// The software description arrives as the work-item state object and is cast
					// back here.
					var SW = e as ProgramInformation;
					try
					{
						UsbPanels.BootPanelBase panel;
						// Uses DeviceId when present, because a panel in boot mode may have no
						// registered PanelId. Otherwise it falls back to PanelId.
						if (SW.HasDeviceId())
						{
							panel = this.FindPanelByDeviceId(SW.DeviceId) as UsbPanels.BootPanelBase;
						}
						else
						{
							panel = this.FindPanel(SW.PanelId) as UsbPanels.BootPanelBase;
						}

						if (panel != null)
						{
							panel.UpdateSoftware(SW.FileName);
						}
					}
					catch (Exception e1)
					{
						ExceptionManager.LogException(e1, TraceEventType.Error);
					}
				}, software);
		}
		//*****************************************************************
		public void Stop()
		{
			// Only waits when the watchdog is running. When Start failed before setting abort, the
			// wait is skipped, so it cannot block forever.
			if (abort)
			{
				// The reset clears any stale signal, so WaitOne only returns once the watchdog
				// sets the event after this call. The thread can take up to one 25 ms sleep plus a
				// pulse round to notice.
				abortEvent.Reset();
				abort = false;
				abortEvent.WaitOne();
			}

			try
			{
				// Panels are removed before the USB manager stops, so the hub is told about each
				// disconnect while the devices are still open.
				RemoveAllPanels();
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}

			usbManager.Stop();

			ExceptionManager.Manager.RecordException(new AvoLifecycleLogEntry(ApplicationLifecycleEvents.Trace, "Finished closing ACW USB panels"));
		}

		//*****************************************************************
		protected void RemoveAllPanels()
		{
			// For each panel, the disconnect notice is queued before Dispose is called. Both
			// tables are then cleared, all under the panels lock.
			lock (this.Panels)
			{
				foreach (var p in this.Panels.Values)
				{
					// Queued instead of called directly, so publishing does not run while the
					// panels lock is held. It may run after the panel has been disposed.
					publishWorker.Invoke(new Action<Panels.PanelBase>(PanelHubRemove), p);
					p.Dispose();
				}

				this.Panels.Clear();
				panelIdTable.Clear();
			}
		}

		//*****************************************************************
		internal void PanelHubRemove(Panels.PanelBase panel)
		{
			// Reads the panel's properties to build the information, then logs a disconnection at
			// Information level and tells the hub.
			var info = GetPanelInformation(panel);
			ExceptionManager.LogException(new PanelDisconnectedException(info), TraceEventType.Information);
			this.hubPublisher.PanelDisconnected(info);
		}

		//****************************************************
		internal Panels.PanelBase FindPanel(int panelId)
		{
			Panels.PanelBase panel = null;

			lock (this.Panels)
			{
				// TryGetValue leaves panel null when the ID is unknown. Every caller treats that
				// null as "no such panel".
				panelIdTable.TryGetValue(panelId, out panel);
			}

			return panel;
		}

		//*****************************************************
		internal Panels.PanelBase FindPanelByDeviceId(int deviceId)
		{
			Panels.PanelBase panel = null;

			lock (this.Panels)
			{
				// Looks up by DeviceId, the hash code of the USB device, in the table that holds
				// every attached panel.
				this.Panels.TryGetValue(deviceId, out panel);
			}

			return panel;
		}

		//******************************************************
		private void OnDeviceAttachedEvent(object sender, DeviceChangeEventArgs e)
		{
			// Only queues the work, so the USB manager's event thread is never held up by opening
			// and configuring the device.
			this.worker.Invoke(new Action<UsbDevice>(this.OnDeviceAttached), e.UsbDevice);
		}

		//******************************************************
		protected void OnDeviceAttached(UsbDevice Device)
		{
			Panels.PanelBase panel = null;
			try
			{
				Type newPanelType;
				// Devices whose product ID and interface pair is not in the table are ignored
				// without logging anything.
				if (panelTable.TryGetValue(ToInt(Device.ProductId, Device.InterfaceNumber), out newPanelType))
				{
					// Every mapped type must have a public parameterless constructor and derive
					// from PanelBase, or the cast fails and the catch block logs the error.
					panel = (Panels.PanelBase)Activator.CreateInstance(newPanelType);
				}
				else
				{
					return;
				}

				// Role-specific events are hooked before the device is opened, so data arriving
				// early is not lost. A panel may match more than one of these type tests.
				if (panel is DmxPanelUsb)
				{
					((DmxPanelUsb)panel).DmxInput += OnDmxInput;
					((DmxPanelUsb)panel).RdmData += NewRdmData;
					((DmxPanelUsb)panel).RdmDeviceFound += NewRdmDevicesFound;
					((DmxPanelUsb)panel).NewMidiCommand += OnPanelMidiCommand;
					((DmxPanelUsb)panel).NewMidiData += OnPanelMidiData;
					((DmxPanelUsb)panel).NewMidiTimecode += OnPanelTimecode;
					((DmxPanelUsb)panel).NewMidiOutTimecode += OnPanelGeneratorTimecode;
				}

				if (panel is UsbPanels.BootPanelBase)
				{
					((UsbPanels.BootPanelBase)panel).ProgramProgressChanged += OnProgramSoftwareProgressChanged;
					((UsbPanels.BootPanelBase)panel).ProgramCompleted += OnProgramSoftwareComplete;
					((UsbPanels.BootPanelBase)panel).ProgramFailed += OnProgramSoftwareFailed;
				}

				if (panel is Panels.FaderKeyPanelUsb)
				{
					((Panels.FaderKeyPanelUsb)panel).KeyCode += OnPanelTouch;
					((Panels.FaderKeyPanelUsb)panel).FaderMoved += OnPanelFaderMoved;
					((Panels.FaderKeyPanelUsb)panel).WheelMoved += OnPanelWheelMoved;
					((Panels.FaderKeyPanelUsb)panel).WheelVelocity += OnPanelWheelVelocity;
					((Panels.FaderKeyPanelUsb)panel).RollerMoved += OnPanelRollerMoved;
				}

				if (panel is IUpsPanel)
				{
					((IUpsPanel)panel).BatteryStatusChanged += OnBatteryStatusChanged;
				}

				if (panel is IAudioPanel)
				{
					((IAudioPanel)panel).NewLevel += NewAudioLevel;
					((IAudioPanel)panel).NewTrigger += NewAudioTrigger;
				}

				if (panel != null)
				{
					// The device is opened before any of its pipes are bound. If anything after
					// this point fails, the panel is disposed in the catch block.
					Device.Open();
					// DeviceId is the device object's hash code. OnDeviceDetatched finds the panel
					// by comparing against the detached device's hash code.
					panel.DeviceId = Device.GetHashCode();
					panel.Description = Device.Description;
					panel.RevisionNumber = Device.RevisionNumber;
					panel.Device = Device;
					// Boot panels report their revision number in the ProductId field. All other
					// panels report the USB product ID.
					panel.ProductId = (panel is UsbPanels.BootPanelBase) ? Device.RevisionNumber : Device.ProductId;
					panel.StatusChanged += OnPanelStatusChanged;
					panel.ResetReport += OnPanelResetReport;
					panel.IdChanged += OnPanelIdChanged;
					panel.InfoChanged += OnPanelInfoChanged;
					panel.ControlResponse += OnPanelControlResponse;

					// A device with no pipes, or with none the panel accepts through BindToPipe,
					// is rejected with an exception that the catch block logs before disposing the
					// panel.
					if (!Device.Pipes.Any())
					{
						throw new InvalidOperationException("Device has no Pipes");
					}

					foreach (var pipe in Device.Pipes)
					{
						panel.BindToPipe(pipe);
					}

					if (!panel.HasPipes())
					{
						throw new InvalidOperationException("Device has no Pipes of the right type");
					}

					lock (this.Panels)
					{
						// A second panel with the same DeviceId is rejected, so the panel stored
						// first is kept.
						if (this.Panels.ContainsKey(panel.DeviceId))
						{
							throw new InvalidOperationException(string.Format("Device Id [{0}] already in use for Panel [{1}]."
								, panel.DeviceId, panel.PanelId));
						}

						this.Panels.Add(panel.DeviceId, panel);
					}

					// A PanelId of 0 means no ID is known yet. Registration then waits for the
					// panel's IdChanged event, which leads to AddPanelToIdTable.
					if (panel.PanelId != 0)
					{
						AddPanelToIdTable(panel);
					}

					// Asks for the version last, once the panel is reachable by DeviceId, so the
					// watchdog and the lookups can already find it when the reply arrives.
					panel.RequestVersion();
				}

			}
			catch (Exception e)
			{
				// The panel is disposed here, but the opened device is not closed by this method.
				ExceptionManager.LogException(new ApplicationException("Error adding newly attached USB device", e), TraceEventType.Error);
				if (panel != null)
				{
					panel.Dispose();
				}
			}
		}

		//******************************************************
		private void OnDeviceDetatchedEvent(object sender, DeviceChangeEventArgs e)
		{
			// Queued on the same worker as attach, so a detach is handled only after the attach
			// queued before it.
			this.worker.Invoke(new Action<UsbDevice>(this.OnDeviceDetatched), e.UsbDevice);
		}

		//******************************************************
		protected void OnDeviceDetatched(UsbDevice Device)
		{
			List<Panels.PanelBase> removedPanels = new List<Panels.PanelBase>();
			try
			{
				lock (this.Panels)
				{
					foreach (var panel in this.Panels.Values)
					{
						// Finds the panel by the hash code of the device object passed with the
						// detach event.
						if (panel.DeviceId == Device.GetHashCode())
						{
							removedPanels.Add(panel);
							this.Panels.Remove(panel.DeviceId);
							Panels.PanelBase removedPanel;
							// Removes the PanelId entry only when it points at this panel. Another
							// panel with the same PanelId may own that entry, for example when
							// this panel was marked IdError.
							if (panelIdTable.TryGetValue(panel.PanelId, out removedPanel) && removedPanel == panel)
							{
								panelIdTable.Remove(panel.PanelId);
							}

							publishWorker.Invoke(new Action<Panels.PanelBase>(PanelHubRemove), panel);
							// Stops at the first match. This also keeps foreach from moving on
							// after Remove has changed the dictionary, which would throw.
							break;
						}
					}
				}

				// Disposal runs outside the lock on a task, so a slow device shutdown does not
				// hold up the lock or the worker queue.
				foreach (var panel in removedPanels)
				{
					Task.Run(() => { panel.Dispose(); });
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(new ApplicationException("Error adding newly attached USB device", e), TraceEventType.Error);
			}
		}

		private void NewRdmDevicesFound(List<RdmDeviceValue> newDevices)
		{
			dmxPublisher.NewRdmDeviceFound(newDevices);
		}

		//*****************************************************************
		private void NewRdmData(DmxData e)
		{
			dmxPublisher.NewRdmData(e);
		}

		//*****************************************************************
		private void OnBatteryStatusChanged(UpsBatteryInformation e)
		{
			// Battery changes are published first and then recorded as an Information entry
			// through the exception manager.
			upsPublisher.BatteryStatusChanged(e);
			ExceptionManager.Manager.RecordException(new UpsStatusReport(e), TraceEventType.Information);
		}

		//*****************************************************************
		private void OnPanelGeneratorTimecode(MidiTimeInformation e)
		{
			midiPublisher.NewGeneratorTimecode(e);
		}

		//*****************************************************************
		private void OnPanelTimecode(MidiTimeInformation e)
		{
			midiPublisher.NewMidiTimecode(e);
		}

		//*****************************************************************
		private void OnPanelMidiData(MidiData e)
		{
			midiPublisher.NewMidiData(e);
		}

		//*****************************************************************
		private void OnPanelMidiCommand(MidiCommand e)
		{
			midiPublisher.NewMidiCommand(e);
		}

		//*****************************************************************
		private void OnDmxInput(DmxData e)
		{
			dmxPublisher.NewDmxInput(e);
		}

		//*****************************************************************
		private void OnProgramSoftwareFailed(ProgramSoftwareProgress e)
		{
			// Failure is reported through the same boot publisher call as completion.
			bootPublisher.ProgramSoftwareComplete(e);
		}

		//*****************************************************************
		private void OnProgramSoftwareComplete(ProgramSoftwareProgress e)
		{
			bootPublisher.ProgramSoftwareComplete(e);
		}

		//*****************************************************************
		private void OnPanelInfoChanged(object sender, EventArgs e)
		{
			// Sender must be a PanelBase, otherwise the event is ignored. The information is built
			// again from the panel's current properties for each change.
			var panel = sender as Panels.PanelBase;
			if (panel != null)
			{
				this.hubPublisher.InformationChanged(GetPanelInformation(panel));
			}
		}

		//*****************************************************************
		private void OnPanelControlResponse(PanelItemValue e)
		{
			if (this.hubPublisher != null)
			{
				this.hubPublisher.ControlResponse(e);
			}
		}

		//*****************************************************************
		private void OnProgramSoftwareProgressChanged(ProgramSoftwareProgress e)
		{
			bootPublisher.ProgramSoftwareProgress(e);
		}

		//*****************************************************************
		public void RefreshPanel(int panelId)
		{
			// Only fader and key panels are asked to resend their state. Other panel types ignore
			// the refresh.
			var panel = FindPanel(panelId);
			if (panel is Panels.FaderKeyPanelUsb)
			{
				panel.RequestResend();
			}
		}

		//*****************************************************************
		public void ResetPanel(int deviceId)
		{
			var panel = FindPanelByDeviceId(deviceId);
			if (panel != null)
			{
				panel.Reset();
			}
		}

		//*****************************************************************
		public void SuspendPanel(int deviceId)
		{
			var panel = FindPanelByDeviceId(deviceId);
			if (panel != null)
			{
				panel.Suspend();
			}
		}

		//*****************************************************************
		public void PanelBootMode(int panelId, bool boot)
		{
			var panel = FindPanel(panelId);
			if (panel != null)
			{
				// PanelBootMode finds the panel by PanelId, while EnterBootMode and ExitBootMode
				// find it by DeviceId. All three set the same property.
				panel.BootMode = boot;
			}
		}

		//*****************************************************************
		public void EnterBootMode(int deviceId)
		{
			var panel = FindPanelByDeviceId(deviceId);
			if (panel != null)
			{
				panel.BootMode = true;
			}
		}

		//*****************************************************************
		public void ExitBootMode(int deviceId)
		{
			var panel = FindPanelByDeviceId(deviceId);
			if (panel != null)
			{
				panel.BootMode = false;
			}
		}

		//*****************************************************
		private void OnPanelStatusChanged(object sender, Panels.StatusChangedEventArgs e)
		{
			var panel = sender as Panels.PanelBase;
			if (panel != null)
			{
				// The panel's status enum is cast to PanelState. Every status change is also
				// logged at Warning level through SendStatusChange.
				SendStatusChange(panel.DeviceId, panel.PanelIndex, panel.Name, (PanelState)e.Status, e.Message);
			}
		}

		//*****************************************************
		private void SendStatusChange(int deviceId, int index, string name, PanelState state, string message)
		{
			// Every status change goes to the hub and is logged as a PanelStatusException.
			var status = new PanelStatus( deviceId, index, name, state, message);
			hubPublisher.PanelStatus(status);
			ExceptionManager.LogException(new PanelStatusException(status), TraceEventType.Warning);
		}

		//*****************************************************
		private void OnPanelResetReport(object sender, Panels.ResetEventArgs e)
		{
			var panel = sender as Panels.PanelBase;
			if (panel != null)
			{
				SendResetReport(panel.DeviceId, panel.PanelIndex, panel.Name, e.Reason);
			}
		}

		//*****************************************************
		private void SendResetReport(int deviceId, int index, string name, PanelDefs.ResetConditions reason)
		{
			// Resets default to Critical. Only a power-on, a manual reset or a soft reset are
			// downgraded to Information.
			var eventType = TraceEventType.Critical;
			switch (reason)
			{
				case PanelDefs.ResetConditions.PowerOn:
				case PanelDefs.ResetConditions.ManualReset:
				case PanelDefs.ResetConditions.SoftReset:
					eventType = TraceEventType.Information;
					break;
			}

			// The message carries the reason name. A PowerOn reset gives "Reset - PowerOn - ".
			var status = new PanelStatus( deviceId, index, name, PanelState.Reset, "Reset - " + reason.ToString() + " - ");
			hubPublisher.PanelStatus(status);
			ExceptionManager.LogException(new PanelStatusException(status), eventType);
		}

		//*****************************************************
		private void OnPanelIdChanged(object sender, EventArgs e)
		{
			// The panel sends this when its PanelId changes. The sender cast may yield null, which
			// AddPanelToIdTable ignores.
			AddPanelToIdTable(sender as Panels.PanelBase);
		}

		//*****************************************************
		private void AddPanelToIdTable(Panels.PanelBase panel)
		{
			if (panel != null)
			{
				PanelInformation info;
				lock (this.Panels)
				{
					Panels.PanelBase existingPanel;
					// The first panel to claim a PanelId keeps it. The entry for a panel that
					// already owns it is left as is.
					if (panelIdTable.TryGetValue(panel.PanelId, out existingPanel))
					{
						if (existingPanel != panel)
						{
							// A different panel reusing an ID is marked IdError and is not added.
							// It still falls through and is announced as connected below.
							panel.SetStatus(Weltezo.UsbExpert.Panels.PanelBase.PanelState.IdError);
						}
					}
					else
					{
						panelIdTable.Add(panel.PanelId, panel);
					}
				}

				// The hub's connect announcement and the log entry happen after the lock is
				// released, for a new entry, a repeat, or an ID clash alike.
				info = GetPanelInformation(panel);
				hubPublisher.PanelConnected(info);
				ExceptionManager.LogException(new PanelConnectedException(info), TraceEventType.Information);
			}
		}

		//*****************************************************
		public List<PanelInformation> GetPanels()
		{
			// Covers every attached panel, including those with no registered PanelId. Virtual
			// panels are not included.
			List<PanelInformation> panels = new List<PanelInformation>();
			lock (this.Panels)
			{
				foreach (var panel in this.Panels.Values)
				{
					panels.Add(GetPanelInformation(panel));
				}
			}

			return panels;
		}

		//*****************************************************
		public List<PanelInformation> GetPanelsByRole(PanelRoles role)
		{
			List<PanelInformation> panels = new List<PanelInformation>();
			lock (this.Panels)
			{
				foreach (var panel in this.Panels.Values)
				{
					// A panel must have every bit of role set. Example: asking for A|B skips a
					// panel with only A. A role of 0 matches every panel.
					if ((panel.Roles & role) == role)
					{
						panels.Add(GetPanelInformation(panel));
					}
				}
			}

			return panels;
		}

		//*****************************************************
		public PanelInformation GetPanelInformation(int panelId)
		{
			lock (this.Panels)
			{
				Panels.PanelBase panel;
				// Resolves by PanelId only, so panels with no registered ID return null, the same
				// as unknown IDs.
				if (panelIdTable.TryGetValue(panelId, out panel))
				{
					return GetPanelInformation(panel);
				}
			}

			return null;
		}

		//*****************************************************
		internal PanelInformation GetPanelInformation(Panels.PanelBase panel)
		{
			// Returns null for a null panel. Otherwise it returns a new snapshot that does not
			// follow later changes to the panel.
			PanelInformation info = null;

			if (panel != null)
			{
				info = new PanelInformation();
				info.DeviceId = panel.DeviceId;
				info.ProductId = panel.ProductId;
				info.PanelId = panel.PanelId;
				info.Index = panel.PanelIndex;
				info.Name = panel.Name;
				info.Description = panel.Description;
				info.Roles = panel.Roles;
				info.Status = (int)panel.Status;
				info.RevisionNumber = panel.RevisionNumber;
				info.SoftwareVersion = panel.SoftwareVersion;
				info.BootVersion = panel.BootVersion;
				info.ChipRevision = panel.ChipRevision;
				info.DmxPorts = panel.DmxPorts;
				info.SerialNumber = panel.SerialNumber;
				info.MACAddress = panel.MACAddress;
				info.HasIpAddress = panel.HasIpAddress;
				info.IpAddress = panel.IpAddress;
				info.SubnetMask = panel.SubnetMask;
				info.GatewayAddress = panel.GatewayAddress;
				info.CANBusDevices = panel.CANBusDevices;
				info.Temperature = panel.Temperature;
				info.FanSpeed = panel.FanSpeed;
			}

			return info;
		}

		//*****************************************************
		private void OnPanelTouch(object sender, KeyValue e)
		{
			var keys = new List<KeyValue>();
			// Each key press is signed with the runtime type of the panel that raised it, before
			// it is wrapped in a one-item list for the publisher.
			e.Sign(sender.GetType());
			keys.Add(e);
			panelPublisher.KeyPress(keys);
		}

		//*****************************************************
		private void OnPanelFaderMoved(List<FaderValue> e)
		{
			panelPublisher.FaderMoved(e);
		}

		//*****************************************************
		private void OnPanelWheelMoved(object sender, WheelValue e)
		{
			var wheels = new List<WheelValue>();
			// Copies the wheel value, including its Action, into a new one-item list. Velocity and
			// roller events below are copied the same way, without an Action.
			WheelValue wheel = new WheelValue(e.PanelId, e.ItemId, e.Value, e.TimeStamp);  
			wheel.Action = e.Action;
			wheels.Add(wheel);
			panelPublisher.WheelMoved(wheels);
		}

		//*****************************************************
		private void OnPanelWheelVelocity(object sender, WheelVelocityValue e)
		{
			var wheels = new List<WheelVelocityValue>();
			wheels.Add(new WheelVelocityValue(e.PanelId, e.ItemId, e.Velocity, e.Duration));
			panelPublisher.WheelVelocity(wheels);
		}

		//*****************************************************
		private void OnPanelRollerMoved(object sender, RollerValue e)
		{
			var wheels = new List<RollerValue>();
			wheels.Add(new RollerValue(e.PanelId, e.ItemId, e.Value));
			panelPublisher.RollerMoved(wheels);
		}

		//*****************************************************
		public void SendEcho(int panelId, int command, byte[] data)
		{
			try
			{
				var panel = this.FindPanel(panelId);
				if (panel != null)
				{
					// The command is cast to byte, so only its low 8 bits reach the panel.
					// Example: 0x1FF is sent as 0xFF.
					panel.SendEcho((byte)command, data);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************
		public byte[] SendRaw(int panelId, byte[] data, int recieveTimeout)
		{
			try
			{
				var panel = this.FindPanel(panelId);
				if (panel != null)
				{
					// Returns the panel's reply. It returns null when the panel is unknown or when
					// an exception is logged.
					return panel.SendRaw(data, recieveTimeout);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}

			return null;
		}
		//*******************************************************************
		public void SetSerialNumber(int panelId, int serialNumber)
		{
			try
			{
				var panel = this.FindPanel(panelId);
				if (panel != null)
				{
					panel.SetSerialNumber(serialNumber);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}
		//************************************************************
		public void SetIPAddress(int panelId, int itemId, byte[] ipAddress, byte[] subnetMask, byte[] gatewayAddress)
		{
			try
			{
				var panel = this.FindPanel(panelId);
				if (panel != null)
				{
					panel.SetIPAddress(itemId, ipAddress, subnetMask, gatewayAddress);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}
		//*****************************************************************
		public void ControlCommand(int panelId, ControlCommands command, byte data)
		{
			try
			{
				var panel = this.FindPanel(panelId);
				if (panel != null)
				{
					panel.ControlCommand(command, data);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************
		private void Watchdog()
		{
			// Runs until Stop clears abort. Each round pulses every panel and then sleeps 25 ms.
			while (abort)
			{
				try
				{
					List<Panels.PanelBase> panels;
					lock (this.Panels)
					{
						// A snapshot is taken under the panels lock, so attach and detach are not
						// blocked for the whole pulse round.
						panels = new List<Panels.PanelBase>(this.Panels.Values);
					}

					// syncPulse is held for the entire round, so LED level writes and fader moves
					// wait until every panel has been pulsed.
					lock (syncPulse)
					{
						foreach (var panel in panels)
						{
							try
							{
								// A panel removed by detach may be disposed by its task while
								// still in the snapshot. It is skipped, and if the check races,
								// the per-panel catch logs the error and the other panels are
								// still pulsed.
								if (!panel.IsDisposed)
								{
									panel.Pulse();
								}
							}
							catch (Exception e)
							{
								ExceptionManager.LogException(e, TraceEventType.Error);
							}
						}
					}
				}
				catch (Exception e)
				{
					ExceptionManager.LogException(e, TraceEventType.Error);
				}

				// The 25 ms gap comes after the pulse work, so a round takes 25 ms plus however
				// long the pulses take.
				Thread.Sleep(25);
			}

			// Signalled only after the loop exits. Stop waits for it.
			abortEvent.Set();
		}

		//*****************************************************
		public void MoveFader(List<FaderValue> levels)
		{
			try
			{
				foreach (var fader in levels)
				{
					MoveFader(fader);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.LogException(exception, TraceEventType.Error);
			}
		}

		//*****************************************************
		private void MoveFader(FaderValue e)
		{
			// Holds syncPulse so that a fader move never interleaves with a watchdog pulse. It
			// only acts on MotorFaderPanel, found by DeviceId when one is set and otherwise by
			// PanelId.
			lock (syncPulse)
			{
				UsbPanels.MotorFaderPanel panel;
				if (e.HasDeviceId())
				{
					panel = this.FindPanelByDeviceId(e.DeviceId) as UsbPanels.MotorFaderPanel;
				}
				else
				{
					panel = this.FindPanel(e.PanelId) as UsbPanels.MotorFaderPanel;
				}

				if (panel != null)
				{
					panel.MoveFader(e);
				}
			}
		}

		//*****************************************************
		public UpsBatteryInformation GetUpsBatteryInformation(int panelId)
		{
			try
			{
				// Returns the panel's current battery information. It returns null when the panel
				// is unknown, is not a UPS panel, or an exception occurs.
				if (this.FindPanel(panelId) is IUpsPanel panel)
				{
					return panel.BatteryStatus;
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}

			return null;
		}

		//*****************************************************
		public void UploadEdid(int panelId, int edidId, byte[] data)
		{
			try
			{
				// EDID upload and download act only on EdidPanel instances. The download methods
				// return null in every other case.
				if (this.FindPanel(panelId) is EdidPanel panel)
				{
					panel.UploadEdid(edidId, data);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************
		public byte[] DownloadInternalEdid(int panelId, int edidId)
		{
			try
			{
				if (this.FindPanel(panelId) is EdidPanel panel)
				{
					return panel.DownloadInternalEdid(edidId);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}

			return null;
		}

		//*****************************************************
		public byte[] DownloadExternalEdid(int panelId, int edidId)
		{
			try
			{
				var panel = this.FindPanel(panelId) as EdidPanel;
				if (panel != null)
				{
					return panel.DownloadExternalEdid(edidId);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}

			return null;
		}

		//*****************************************************
		private void NewAudioLevel(List<AudioLevel> levels)
		{ 
			// Audio levels and triggers come from panels wired in OnDeviceAttached and are passed
			// straight to the audio publisher.
			this.audioPublisher.NewAudioLevel(levels); 
		}

		//*****************************************************
		private void NewAudioTrigger(List<AudioLevel> levels)
		{
			this.audioPublisher.NewAudioTrigger(levels);
		}

		//*****************************************************
		public void StartLevels(int panelId, float sampleRate)
		{
			try
			{
				var panel = this.FindPanel(panelId) as IAudioPanel;
				if (panel != null)
				{
					panel.StartLevels(sampleRate);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}
		
		//*****************************************************
		public void StopLevels(int panelId)
		{
			try
			{
				var panel = this.FindPanel(panelId) as IAudioPanel;
				if (panel != null)
				{
					panel.StopLevels();
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}
		
		//*****************************************************
		public void CreateTrigger(int panelId, byte band, bool auto, float level, float sampleRate)
		{
			try
			{
				var panel = this.FindPanel(panelId) as IAudioPanel;
				if (panel != null)
				{
					panel.CreateTrigger(band, auto, level, sampleRate);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************
		public void RemoveTrigger(int panelId, byte band)
		{
			try
			{
				var panel = this.FindPanel(panelId) as IAudioPanel;
				if (panel != null)
				{
					panel.RemoveTrigger(band);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************
		public void SetGain(int panelId, bool autoGain, float gain)
		{
			try
			{
				var panel = this.FindPanel(panelId) as IAudioPanel;
				if (panel != null)
				{
					panel.SetGain(autoGain, gain);
				}
			}
			catch (Exception e)
			{
				ExceptionManager.LogException(e, TraceEventType.Error);
			}
		}

		//*****************************************************
		public void AddVirtualPanel(PanelInformation panel)
		{
			// The indexer adds a new entry or replaces an existing one, so adding the same
			// DeviceId again overwrites the stored information and announces it again. This write
			// is not done under the panels lock.
			virtualPanels[panel.DeviceId] = panel;
			hubPublisher.PanelConnected(panel);
		}

		//*****************************************************
		public void RemoveVirtualPanel(int deviceId)
		{
			// The disconnect is published before removal, using information read under the lock.
			// For an unknown ID that information is null.
			hubPublisher.PanelDisconnected(GetVirtualPanelInformation(deviceId));
			virtualPanels.Remove(deviceId);
		}

		//*****************************************************
		public List<PanelInformation> GetVirtualPanels()
		{
			List<PanelInformation> panels = new List<PanelInformation>();
			// Returns a new list holding the same PanelInformation objects, so changes through
			// SetVirtualPanelStatus show up in them.
			lock (this.Panels)
			{
				foreach (var panel in virtualPanels.Values)
				{
					panels.Add(panel);
				}
			}

			return panels;
		}

		//*****************************************************
		public PanelInformation GetVirtualPanelInformation(int panelId)
		{
			lock (this.Panels)
			{
				PanelInformation panel;
				if (virtualPanels.TryGetValue(panelId, out panel))
				{
					return panel;
				}
			}

			return null;
		}

		//*****************************************************
		internal void SetVirtualPanelStatus(PanelStatus status)
		{
			lock (this.Panels)
			{
				PanelInformation panel;
				// The virtual table is searched with status.PanelId. The status is published to
				// the hub even when no entry matches.
				if (virtualPanels.TryGetValue(status.PanelId, out panel))
				{
					panel.Name = status.PanelName;
					panel.Status = (int)status.State;
				}
			}

			hubPublisher.PanelStatus(status);
		}

		//*****************************************************
		internal void SetVirtualPanelInformation(PanelInformation panel)
		{
			// Adds or replaces the stored information for the DeviceId and announces the change to
			// the hub.
			virtualPanels[panel.DeviceId] = panel;
			hubPublisher.InformationChanged(panel);
		}

		//*****************************************************
		internal void VirtualPanelRefresh(UsbPanelItem panel)
		{
			// Passes the refresh request straight to the hub publisher without touching any panel.
			this.hubPublisher.PanelRefresh(panel);
		}

		//*****************************************************
		internal ProxyManager ProxyManager
		{
			get
			{
				return proxyManager;
			}
			set
			{
				proxyManager = value;
			}
		}
	}
}
