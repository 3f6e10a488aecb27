using System;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// What a panel can do. The console tests the first names; the panels report the later ones,
    /// which share a bit where they mean the same thing (the DMX panels carry MIDI; only the EDID
    /// panels report Streamable). Dmx (0x08) and Timecode (0x400) are the bits the SMPTE panel
    /// reports by number.
    /// </summary>
    [Flags]
    public enum PanelRoles
    {
        Fader = 0x01,
        Motor = 0x02,
        LED = 0x04,
        Dmx = 0x08,
        Wheels = 0x10,
        Screen = 0x20,
        VideoDisplay = 0x80,
        Ups = 0x100,
        Timecode = 0x400,
        Audio = 0x800,
        LCD = 0x1000,
        BootPanel = 0x2000,
        Keypad = 0x4000,
        CueStack = 0x8000,
        UtilityDisplay = 0x10000,
        CalibraitionFunctions = 0x20000,
        KeySelectScreen = 0x40000,
        Streamable = 0x80000,
        Software = 0x100000,
        Network = 0x200000,
        PowerOverNetwork = 0x400000,
        PowerSupply = 0x800000,
        LampControl = 0x1000000,
        AudioKeyboard = 0x2000000,
        UsbExpert = 0x4000000,
        Primary = 0x8000000,
        Secondary = 0x10000000,
        TouchCapable = 0x20000000,

        FaderInScreen = Fader,
        KeyInScreen = LED,
        SpecialInScreen = Wheels,
        FloatingPoint = Motor,
        DmxPort = Dmx,
        Midi = Dmx,
        TimecodeReceiver = Timecode,
        UPS = Ups,
        BatteryMonitor = Ups,
        Edid = Streamable,
        MonitorIdentification = Edid,
        AudioVideoController = Audio,
    }
}
