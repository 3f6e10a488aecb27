/*
 * Records USB panel activity into a binary log. Start opens the file, writes an info record,
 * attaches handlers to a Hub and a Panels instance, and then connects both. Each handler turns an
 * event into one or more records, tagged with a packet type byte. Stop disconnects the sources,
 * writes a closing info record and closes the file. Every handler catches its own exceptions and
 * passes them to ExceptionManager, so they do not reach the object raising the event.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Contracts;
using Weltezo.General.ExceptionHandling;

namespace Weltezo.UsbExpert
{
	/// <summary>
	/// UsbExpert Binary Logger
	/// </summary>
	public class BinaryLog : BinaryLogFile
	{
		#region Packet Types

		/// <summary>
		/// Record tags passed as the first argument to AddItem. PT_INFO carries text. The control
		/// and LED tags carry a panel id, an item id and one value byte. Found and lost carry a
		/// serialized panel description.
		/// </summary>
		private const byte PT_INFO = 0;
		private const byte PT_KEY = 1;
		private const byte PT_FADER = 2;
		private const byte PT_WHEEL = 3;
		private const byte PT_ROLLER = 4;
		private const byte PT_LED_FLASH = 5;
		private const byte PT_LED_ON = 6;
		private const byte PT_PANELFOUND = 7;
		private const byte PT_PANELLOST = 8;
		#endregion

		#region Member Variables

		/// <summary>
		/// These are created in Start, and Stop checks each one for null before disconnecting it.
		/// </summary>
		Hub m_hub;
		Weltezo.Branolia.UsbExpert.Panels m_panels;
		Leds m_leds;
		#endregion

		#region Methods


		/// <summary>
		/// Start Logging
		/// </summary>
		/// <param name="Path"></param>
		public void Start(string Path)
		{
			
			// The file must be open before the AddItem below writes the start record.
			Open(Path);

			AddItem(PT_INFO, "Start Logging...");

			// Create Event Connectors
			m_hub = new Hub();
			// Handlers are attached before Connect is called, so events raised from the moment of
			// connecting reach the log.
			m_hub.OnPanelStatus += new PanelItemEventHandler<PanelStatus>(OnPanelStatus);
			m_hub.OnPanelConnected += new PanelItemEventHandler<PanelInformation>(OnPanelConnected);
			m_hub.OnPanelDisconnected += new PanelItemEventHandler<PanelInformation>(OnPanelDisconnected);

			m_panels = new Weltezo.Branolia.UsbExpert.Panels();
			m_panels.OnKeyPress += new PanelItemsEventHandler<KeyValue>(OnKeyPress);
			m_panels.OnFaderMoved += new PanelItemsEventHandler<FaderValue>(OnFaderMoved);
			m_panels.OnWheelMoved += new PanelItemsEventHandler<WheelValue>(OnWheelMoved);
			m_panels.OnRollerMoved += new PanelItemsEventHandler<RollerValue>(OnRollerMoved);

			m_hub.Connect();
			m_panels.Connect();
		}

		/// <summary>
		/// Log LED On Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnLedOn(List<LedValue> e)
		{
			// Each entry in the batch becomes its own record, in list order. If one AddItem
			// throws, the rest of the batch is skipped and only the exception is logged.
			try
			{
				foreach (var i in e)
					AddItem(PT_LED_ON, i.PanelId, i.ItemId, (byte)i.Value);
			}
			catch (Exception ex)
			{
				// The wrapper keeps the original exception as its inner exception.
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Log LED Flash Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnLedFlash(List<LedValue> e)
		{
			try
			{
				foreach (var i in e)
					AddItem(PT_LED_FLASH, i.PanelId, i.ItemId, (byte)i.Value);
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}
		


		/// <summary>
		/// Log Roller Move Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnRollerMoved(List<RollerValue> e)
		{
			try
			{
				foreach (var i in e)
					AddItem(PT_ROLLER, i.PanelId, i.ItemId, (byte)i.Value);
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Log Wheel Move Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnWheelMoved(List<WheelValue> e)
		{
			try
			{
				foreach (var i in e)
					AddItem(PT_WHEEL, i.PanelId, i.ItemId, (byte)i.Value);
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Log Fader Move Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnFaderMoved(List<FaderValue> e)
		{
			try
			{
				foreach (var i in e)
					AddItem(PT_FADER, i.PanelId, i.ItemId, (byte)i.Value);
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Log Key Press Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnKeyPress(List<KeyValue> e)
		{
			try
			{
				foreach (var i in e)
					AddItem(PT_KEY, i.PanelId, i.ItemId, (byte)i.Value);
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Log Panel Lost Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnPanelDisconnected(PanelInformation e)
		{
			try
			{
				// BinaryFormatter serializes the wrapper, not the PanelInformation itself. The
				// whole byte array becomes the payload of one PT_PANELLOST record.
				var bf = new BinaryFormatter();
				var ms = new MemoryStream();
				bf.Serialize(ms, new PanelInfoSerializableWrapper(e));
				AddItem(PT_PANELLOST, ms.ToArray());
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Log Panel Found Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnPanelConnected(PanelInformation e)
		{
			try
			{
				var bf = new BinaryFormatter();
				var ms = new MemoryStream();
				// This uses the same encoding as OnPanelDisconnected, and only the tag differs.
				bf.Serialize(ms, new PanelInfoSerializableWrapper(e));
				AddItem(PT_PANELFOUND, ms.ToArray());
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Log Panel Status Publish Callback
		/// </summary>
		/// <param name="e"></param>
		private void OnPanelStatus(PanelStatus e)
		{
			try
			{
				try
				{
					string panelStatus;
					if (e != null)
					{
						// Example: name "A", id 2 and message "ok" give "PanelName: A PanelId: 2
						// Message: ok", written as a PT_INFO text record.
						panelStatus = "PanelName: " + e.PanelName + " PanelId: " + e.PanelId + " Message: " + e.Message;
					}
					else
					{
						panelStatus = e.Message;
					}
					AddItem(PT_INFO, panelStatus);
				}
				catch (Exception ex)
				{
					// An exception thrown by LogException here reaches the outer catch, which logs
					// it wrapped.
					ExceptionManager.LogException(ex, System.Diagnostics.TraceEventType.Error);
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.LogException(new UsbExpertLogException(ex), System.Diagnostics.TraceEventType.Error);
			}
		}

		/// <summary>
		/// Stop Logging
		/// </summary>
		public void Stop()
		{
			if (m_hub != null)
			{
				m_hub.Disconnect();
			}

			if(m_panels != null)
			{
				m_panels.Disconnect();
			}

			if(m_leds != null)
			{
				m_leds.Disconnect();
			}

			// The sources are disconnected first, so no further events add records after this one.
			// The record is written before Close.
			AddItem(PT_INFO, "Stop Logging.");
			this.Close();
		}

		#endregion
	}
}
