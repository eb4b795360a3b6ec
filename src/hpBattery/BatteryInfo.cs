using System;

namespace hpBattery
{
public class BatteryInfo
{
    public int Source = 0;
    public int Table = 0;
    public int SubTable = 0;
    public string SerialNumber;
    public uint DesignCapacity = 0;
    public uint FullChargeCapacity = 0;
    public uint RemainingCapacity = 0;
    public uint MaxError = 0;
    public uint CycleCount;
    public int Temperature;
    public uint TerminalVoltage = 0;
    public int Current;
    public uint DesignVoltage = 0;
    public string ManufactureName;
    public uint Status = 0;
    public uint CellVoltage1 = 0;
    public uint CellVoltage2 = 0;
    public uint CellVoltage3 = 0;
    public uint CellVoltage4 = 0;
    public int TestResult;
    public int Capacity;
    public int Charge;
    public string mfgDate;
    public string warrantyStartDate;
    public string warrantyID;
    public string satID;
    public int warrantyDays;
    public BatteryInfo nextBat = null;	//linklist

    //////////////////////////////////////////////////////////////////////
    // Construction/Destruction
    //////////////////////////////////////////////////////////////////////

    public BatteryInfo() {
    }

    public static unsafe int GetSystemBatteryStatus(SYSTEM_BATTERY_STATE* batStat) {
        return Module.CallNtPowerInformation(5, null, 0, batStat, (uint)sizeof(SYSTEM_BATTERY_STATE));
    }

    public static BatteryInfo GetBatteries() {
        return Module.GetBatteries();
    }

    public int storageCapacity() {
        int efficiency = 0;
        try {
            efficiency = (int)(FullChargeCapacity * 100 / DesignCapacity);
            efficiency = (int)(efficiency / 0.95);
            if (efficiency > 100) efficiency = 100;
        }
        catch (Exception) {
        }
        return efficiency;
    }

    public static int nBitTwosComp(ushort data, int numBits) {
        int retval = -(data & (1 << (numBits - 1)));
        for (int i = numBits - 2; i >= 0; i--) retval |= data & (1 << i);
        return retval;
    }
}
}//namespace
