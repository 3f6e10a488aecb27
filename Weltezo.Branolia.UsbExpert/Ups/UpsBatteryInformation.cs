/*
 * Defines the battery report a UPS panel gives as a data contract built on UsbPanelItem, so
 * PanelId names the UPS panel it describes, with state, charge, timing, temperature and supply
 * rail readings.
 */
using System;
using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert.Ups
{
    /// <summary>
    /// Battery state byte of a UPS report.
    /// </summary>
    public enum UpsBatteryState
    {
        /// <summary>
        /// No member has an explicit value, so FullyCharged is 0, FullyCharging 1 and RapidCharging
        /// 2; reordering them changes those numbers.
        /// </summary>
        FullyCharged,
        FullyCharging,
        RapidCharging,
    }

    /// <summary>
    /// A UPS panel's battery report.
    /// </summary>
    [DataContract]
    public class UpsBatteryInformation : UsbPanelItem
    {
        public UpsBatteryInformation()
        {
        }

        /// <summary>
        /// Sets only PanelId; every reading keeps its default until it is filled in.
        /// </summary>
        public UpsBatteryInformation(int panelId)
            : base(panelId)
        {
        }

        /// <summary>
        /// Left unset, this is FullyCharged, because that member is the enum's 0 value.
        /// </summary>
        [DataMember] public UpsBatteryState BatteryStatus { get; set; }
        /// <summary>Fraction, 0.85 for 85%.</summary>
        [DataMember] public float BatteryLevel { get; set; }
        /// <summary>Minutes left.</summary>
        [DataMember] public int BatteryTime { get; set; }
        [DataMember] public float DischargeRate { get; set; }
        [DataMember] public float WarningLevel { get; set; }
        [DataMember] public float CriticalLevel { get; set; }
        [DataMember] public float Voltage { get; set; }
        [DataMember] public float Current { get; set; }
        [DataMember] public float PowerUsage { get; set; }
        /// <summary>
        /// Each DateTime member left unset holds DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime CurrentTime { get; set; }
        [DataMember] public DateTime PowerOffTime { get; set; }
        [DataMember] public DateTime PowerOnTime { get; set; }
        [DataMember] public DateTime BatteryExpiryDate { get; set; }
        [DataMember] public float BatteryCapacity { get; set; }
        [DataMember] public int AmbientTemperature { get; set; }
        [DataMember] public int Battery1Temperature { get; set; }
        [DataMember] public int Battery2Temperature { get; set; }
        [DataMember] public float VSb { get; set; }
        [DataMember] public float Rail3V3 { get; set; }
        [DataMember] public float Rail5V1 { get; set; }
        [DataMember] public float Rail12V1 { get; set; }
        [DataMember] public float Rail5V2 { get; set; }
        [DataMember] public float Rail12V2 { get; set; }
    }
}
