/*
 * Declares the native records and handles that the library passes around by pointer, giving each
 * one it reads by offset a fixed byte size, and defines the managed copy of the system battery
 * state that callers receive.
 */
using System.Runtime.InteropServices;

// The native records that Module reaches by byte offset, sized to hold every offset it touches.
[StructLayout(LayoutKind.Sequential, Size = 88)] internal struct cBattery { }
[StructLayout(LayoutKind.Sequential, Size = 52)] internal struct _BATTERY { }
[StructLayout(LayoutKind.Sequential, Size = 312)] internal struct cBatteryList { }
[StructLayout(LayoutKind.Sequential, Size = 216)] internal struct cReadWMI { }
internal struct cTestBattery { }
[StructLayout(LayoutKind.Sequential, Size = 48)] internal struct SMBIOS32 { }
[StructLayout(LayoutKind.Sequential, Size = 34)] internal struct _SMBIOS_BIOS_BATTERY { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct tagVARIANT { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _GUID { }

// The types that the DllImports only point at.
internal struct tagSAFEARRAY { }
internal struct IUnknown { }
internal struct tagSOLE_AUTHENTICATION_SERVICE { }
internal struct _SYSTEM_POWER_STATUS { }
internal struct _SYSTEM_INFO { }
internal struct _SP_DEVINFO_DATA { }
internal struct HWND__ { }
internal struct HINSTANCE__ { }

// Windows' SYSTEM_BATTERY_STATE, filled by CallNtPowerInformation(SystemBatteryState).
public unsafe struct SYSTEM_BATTERY_STATE
{
    public byte AcOnLine;
    public byte BatteryPresent;
    public byte Charging;
    public byte Discharging;
    /// <summary>
    /// The three spare bytes and Tag fill bytes 4 to 7, so the six 32-bit fields start at offset 8
    /// and the struct is 32 bytes long.
    /// </summary>
    public fixed byte Spare1[3];
    public byte Tag;
    public uint MaxCapacity;
    public uint RemainingCapacity;
    /// <summary>
    /// Rate is signed and is negative while the battery discharges: the tests read -10000 for a
    /// supply drawing 10 W.
    /// </summary>
    public int Rate;
    public uint EstimatedTime;
    public uint DefaultAlert1;
    public uint DefaultAlert2;
}
