using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// A key going down (Value 1) or up (Value 0).
    /// </summary>
    [DataContract]
    public class KeyValue : PanelItemValue
    {
        public KeyValue()
        {
        }

        public KeyValue(int panelId, int itemId, int value)
            : base(panelId, itemId, value)
        {
        }

        /// <summary>
        /// Set by Sign; null while no key is open for the signing type.
        /// </summary>
        [DataMember]
        public string Signature { get; set; }

        /// <summary>
        /// Marks the value with the key opened for the given type (AcwSigning.OpenKey).
        /// </summary>
        public void Sign(Type type)
        {
            string key = AcwSigning.KeyFor(type);
            if (key == null)
            {
                Signature = null;
                return;
            }

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                Signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{0}:{1}:{2}", PanelId, ItemId, Value))));
            }
        }
    }

    /// <summary>
    /// A fader level, with where and when the current movement started.
    /// </summary>
    [DataContract]
    public class FaderValue : PanelItemValue
    {
        public FaderValue()
        {
        }

        public FaderValue(int panelId, int itemId, int value)
            : base(panelId, itemId, value)
        {
            StartLevel = value;
        }

        public FaderValue(FaderValue value)
            : base(value.PanelId, value.ItemId, value.Value)
        {
            DeviceId = value.DeviceId;
            TimeStamp = value.TimeStamp;
            StartLevel = value.StartLevel;
            StartTimeStamp = value.StartTimeStamp;
            Action = value.Action;
            Speed = value.Speed;
        }

        [DataMember]
        public int StartLevel { get; set; }

        [DataMember]
        public double StartTimeStamp { get; set; }

        [DataMember]
        public Actions Action { get; set; }

        /// <summary>
        /// Motor speed for a fader move; 0 is the fastest.
        /// </summary>
        [DataMember]
        public int Speed { get; set; }

        /// <summary>
        /// True when moving to level reverses the movement from StartLevel to Value.
        /// </summary>
        public bool IsDirectionChange(int level)
        {
            return (Value - StartLevel) * (level - Value) < 0;
        }
    }

    /// <summary>
    /// A wheel step: Value is signed, the number of steps turned.
    /// </summary>
    [DataContract]
    public class WheelValue : PanelItemValue
    {
        public WheelValue()
        {
        }

        public WheelValue(int panelId, int itemId, int value, double timeStamp)
            : base(panelId, itemId, value)
        {
            TimeStamp = timeStamp;
        }

        [DataMember]
        public Actions Action { get; set; }
    }

    /// <summary>
    /// Wheel steps per second over Duration seconds.
    /// </summary>
    [DataContract]
    public class WheelVelocityValue : UsbPanelItem
    {
        public WheelVelocityValue()
        {
        }

        public WheelVelocityValue(int panelId, int itemId, float velocity, float duration)
            : base(panelId, itemId)
        {
            Velocity = velocity;
            Duration = duration;
        }

        [DataMember]
        public float Velocity { get; set; }

        [DataMember]
        public float Duration { get; set; }
    }

    [DataContract]
    public class RollerValue : PanelItemValue
    {
        public RollerValue()
        {
        }

        public RollerValue(int panelId, int itemId, int value)
            : base(panelId, itemId, value)
        {
        }
    }

    /// <summary>
    /// An LED level (0-255) or on/off state (0 off, 1 on, 2 on at half brightness).
    /// </summary>
    [DataContract]
    public class LedValue : PanelItemValue
    {
        public LedValue()
        {
        }

        public LedValue(int panelId, int itemId, int value)
            : base(panelId, itemId, value)
        {
        }
    }

    [DataContract]
    public class LedColour : UsbPanelItem
    {
        public LedColour()
        {
        }

        public LedColour(int panelId, int itemId, byte level, byte red, byte green, byte blue)
            : base(panelId, itemId)
        {
            Level = level;
            Red = red;
            Green = green;
            Blue = blue;
        }

        [DataMember]
        public byte Level { get; set; }

        [DataMember]
        public byte Red { get; set; }

        [DataMember]
        public byte Green { get; set; }

        [DataMember]
        public byte Blue { get; set; }
    }
}
