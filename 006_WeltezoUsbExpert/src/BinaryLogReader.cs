/*
 * Turns a log of panel activity back into events: each ReadItem call takes one record from the
 * base reader as a type byte and a payload, decodes the payload by type and raises the matching
 * event. Key presses and fader moves are fixed-size integer records, status messages are
 * length-prefixed strings with a raw-text fallback, and panel connect and disconnect records hold
 * a BinaryFormatter graph limited by PanelInfoBinder. ReadItem returns false only at end of
 * stream, so it can be called repeatedly until then.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// Handlers must be attached before reading; a record whose event has no handler is passed over
    /// without notice.
    /// </summary>
    public class BinaryLogReader : Weltezo.UsbExpert.BinaryLogFileReader
    {
        // Object to deal with the log.

        #region Events 

        public event PanelItemsEventHandler<KeyValue> KeyPressRead;
        public event PanelItemsEventHandler<FaderValue> FaderRead;
        public event PanelItemEventHandler<PanelStatus> StatusMessageRead;
        public event PanelItemEventHandler<PanelInformation> PanelConnected;
        public event PanelItemEventHandler<PanelInformation> PanelDisconnected;

        #endregion

        /// <summary>
        /// Every record obtained, known type or not, yields true; exceptions other than end of
        /// stream from the base read or from decoding reach the caller.
        /// </summary>
        public bool ReadItem()
        {
            byte itemType;
            byte[] itemBytes;
            PanelStatus panelStatus;

            try
            {
                ReadItem(out itemType, out itemBytes);
            }
            catch (EndOfStreamException)
            {
                return (false);
            }

            // The payload gets its own stream, so a case that reads only part of it, or none, does
            // not shift the file position for the next record.
            BinaryReader binaryReader = new BinaryReader(new MemoryStream(itemBytes));
            var keyList = new System.Collections.Generic.List<KeyValue>();
            var faderList = new System.Collections.Generic.List<FaderValue>();

            switch ((LogItemTypes) itemType)
            {
                case LogItemTypes.KeyPress:
                    // Layout is two little-endian Int32 values and one byte: payload 03 00 00 00
                    // 05 00 00 00 01 gives x=3, y=5, state=1.
                    int x = binaryReader.ReadInt32();
                    int y = binaryReader.ReadInt32();
                    int state = binaryReader.ReadByte();
                    
                    // The event carries a list holding just this one value.
                    keyList.Add(new KeyValue(x, y, state));
                    
                    if (KeyPressRead != null)
                        KeyPressRead(keyList);
                    
                    break;

                case LogItemTypes.StatusMessage:
                    try
                    {
                        // ReadString expects a 7-bit length prefix; a payload of raw ASCII "Hi"
                        // reads 'H' (72) as the length, runs out after one byte and lands in the
                        // catch, which decodes the whole payload as ASCII instead.
                        panelStatus = new PanelStatus(PanelState.Warning, binaryReader.ReadString());
                    }
                    catch (EndOfStreamException)
                    {
                        panelStatus = new PanelStatus(PanelState.Warning, Encoding.ASCII.GetString(itemBytes));
                        Repair();
                    }
                   
                    if (StatusMessageRead != null)
                        StatusMessageRead(panelStatus);
                    
                    break;

                case LogItemTypes.FaderValue:
                    // Same nine-byte layout as a key press, reusing the variables declared there.
                    x = binaryReader.ReadInt32();
                    y = binaryReader.ReadInt32();
                    state = binaryReader.ReadByte();
           
                    faderList.Add(new FaderValue(x, y, state));
                 
                    if (FaderRead != null)
                        FaderRead(faderList);
                    
                    break;

                case LogItemTypes.PanelConnected:
                    LogPanelConnected(binaryReader);
                    break;

                case LogItemTypes.PanelDisconnected:
                    LogPanelDisconnected(binaryReader);
                    break;

                // These record types are accepted and dropped without raising any event.
                case LogItemTypes.WheelValue:
                    break;
                
                case LogItemTypes.RollerValue:
                    break;

                case LogItemTypes.LedValue:
                    break;

                case LogItemTypes.LedOnOff:
                    break;

                default:
                    // An unknown type byte becomes a warning status rather than ending the read,
                    // so the next call goes on with the following record.
                    panelStatus = new PanelStatus(PanelState.Warning, "Log item type not recognised.");

                    if (StatusMessageRead != null)
                        StatusMessageRead(panelStatus);
                    break;
            }
            return (true);
        }

        private void LogPanelConnected(BinaryReader reader)
        {
            var bf = new BinaryFormatter { Binder = new PanelInfoBinder() };

            // Deserialization happens only when a handler is attached; a graph whose root is not a
            // PanelInfoSerializableWrapper raises nothing.
            if (PanelConnected != null)
            {
                var panelInfoSerializableWrapper = bf.Deserialize(reader.BaseStream) as PanelInfoSerializableWrapper;
                if (panelInfoSerializableWrapper != null)
                {
                    PanelConnected(panelInfoSerializableWrapper.PanelInfo);
                }
            }

        }

        private void LogPanelDisconnected(BinaryReader reader)
        {
            var bf = new BinaryFormatter { Binder = new PanelInfoBinder() };
       
            if (PanelDisconnected != null)
            {
                var panelInfoSerializableWrapper = bf.Deserialize(reader.BaseStream) as PanelInfoSerializableWrapper;
                if (panelInfoSerializableWrapper != null)
                {
                    PanelDisconnected(panelInfoSerializableWrapper.PanelInfo);
                }
            }

        }

        /// <summary>
        /// A panel record holds only what BinaryLog writes into it: the wrapper and its PanelState.
        /// Any other type in the file is refused.
        /// </summary>
        private sealed class PanelInfoBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The assembly name from the stream is ignored and the name is looked up only in
                // the wrapper's assembly; an unknown name gives null, which fails the check below
                // and throws.
                Type type = typeof(PanelInfoSerializableWrapper).Assembly.GetType(typeName);
                if (type != typeof(PanelInfoSerializableWrapper) && type != typeof(PanelState))
                {
                    throw new SerializationException("Log item type not allowed: " + typeName);
                }
                return type;
            }
        }
    }
}
