/*
 * Checks the battery library against data it reads from folders named by environment variables.
 * Each helper writes raw battery blocks or power-supply files into a new temporary folder and
 * points the variable at it with setenv. It then calls GetBatteries or GetSystemBatteryStatus and
 * compares the parsed fields, the derived percentages and the fault codes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using hpBattery;
using Xunit;

// One class: its tests point the stand-ins' settings at their own folders.
public class BatteryInfoTests
{
    /// <summary>
    /// Sets the variable through the C library, and the 1 makes it replace a value left by an
    /// earlier test.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    // A battery's data block: the 14 words in LoadBattery's order, the serial number at 28, the manufacturer at 44.
    private static byte[] Block(string serial, string maker, params int[] words)
    {
        var data = new byte[128];
        // Each value is cut to 16 bits, so a negative such as the -500 mA current is stored as its
        // two's complement, 65036.
        for (int i = 0; i < words.Length; i++) BitConverter.GetBytes((ushort)words[i]).CopyTo(data, 2 * i);
        Encoding.ASCII.GetBytes(serial).CopyTo(data, 28);
        Encoding.ASCII.GetBytes(maker).CopyTo(data, 44);
        return data;
    }

    // Design 4000, full 3600, remaining 1800, max error 1, 100 cycles, 30 degrees, 11400 mV, -500 mA, 11100 mV design, status 0, three cells.
    private static readonly int[] Healthy = { 4000, 3600, 1800, 1, 100, 30, 11400, -500, 11100, 0, 3700, 3710, 3690, 0 };

    private static BatteryInfo Batteries(params byte[][] blocks)
    {
        // A new folder per call keeps blocks from earlier tests out of the read. Files are named
        // 0, 1 and so on, and the index comes back as the battery's SubTable.
        var folder = Directory.CreateTempSubdirectory().FullName;
        for (int i = 0; i < blocks.Length; i++) File.WriteAllBytes(Path.Combine(folder, i.ToString()), blocks[i]);
        setenv("HPBATTERY_WMI", folder, 1);
        return BatteryInfo.GetBatteries();
    }

    [Fact]
    public void GetBatteriesReadsEachBatteryTestsItAndLinksThemInOrder()
    {
        // The second serial fills all 16 bytes from 28 up to the manufacturer at 44, leaving no
        // zero between them.
        var first = Batteries(Block("SN0001", "Maker A", Healthy),
                              Block("0123456789ABCDEF", "Maker B", 5000, 4800, 4800, 2, 10, 25, 16000, 200, 14800, 0x0060, 4000, 4000, 4000, 4000));
        Assert.Equal(("SN0001", "Maker A", 0, 0), (first.SerialNumber, first.ManufactureName, first.Table, first.SubTable));
        Assert.Equal(new uint[] { 4000, 3600, 1800, 1, 100, 11400, 11100, 0, 3700, 3710, 3690, 0 },
                     new[] { first.DesignCapacity, first.FullChargeCapacity, first.RemainingCapacity, first.MaxError, first.CycleCount, first.TerminalVoltage,
                             first.DesignVoltage, first.Status, first.CellVoltage1, first.CellVoltage2, first.CellVoltage3, first.CellVoltage4 });
        Assert.Equal((30, -500), (first.Temperature, first.Current));
        // Capacity 94 is 3600 / 4000 = 90% divided by 0.95, about 94.7, cut to 94. Charge 50 is
        // 1800 of 3600.
        Assert.Equal((0, 94, 50), (first.TestResult, first.Capacity, first.Charge));
        var second = first.nextBat;
        Assert.Equal(("0123456789ABCDEF", "Maker B", 1, 14800u, 0x0060u), (second.SerialNumber, second.ManufactureName, second.SubTable, second.DesignVoltage, second.Status));
        Assert.Equal((0, 100, 100), (second.TestResult, second.Capacity, second.Charge));
        Assert.Null(second.nextBat);
    }

    [Theory]
    [InlineData(10, 4300, 4)]   // cells over 500 apart
    [InlineData(5, 85, 5)]      // over 80 degrees
    [InlineData(8, 12000, 10)]  // an unknown design voltage
    [InlineData(1, 4500, 13)]   // a full charge over 110% of design
    [InlineData(3, 6, 3)]       // a max error over 5
    public void TestBatteryFindsEachFault(int word, int value, int result)
    {
        var words = (int[])Healthy.Clone();
        // Word is the index into Healthy: 1 is full charge, 3 max error, 5 temperature, 8 design
        // voltage and 10 the first cell, which at 4300 is 610 above the lowest cell at 3690.
        words[word] = value;
        Assert.Equal(result, Batteries(Block("SN", "M", words)).TestResult);
    }

    [Fact]
    public void GetBatteriesGivesNullWhereNoBatteryAnswers()
    {
        Assert.Null(Batteries());
    }

    [Fact]
    public unsafe void GetSystemBatteryStatusReadsThePowerSupplies()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        void Supply(string name, params (string File, string Value)[] files)
        {
            Directory.CreateDirectory(Path.Combine(folder, name));
            foreach (var (file, value) in files) File.WriteAllText(Path.Combine(folder, name, file), value + "\n");
        }
        Supply("AC", ("type", "Mains"), ("online", "0"));
        Supply("BAT0", ("type", "Battery"), ("present", "1"), ("status", "Discharging"),
               ("energy_full", "50000000"), ("energy_now", "25000000"), ("power_now", "10000000"));
        setenv("HPBATTERY_POWER_SUPPLY", folder, 1);
        SYSTEM_BATTERY_STATE state;
        Assert.Equal(0, BatteryInfo.GetSystemBatteryStatus(&state));
        Assert.Equal((0, 1, 0, 1), (state.AcOnLine, state.BatteryPresent, state.Charging, state.Discharging));
        // The files hold micro-units, so 50000000 becomes 50000 mWh and 10000000 becomes 10000 mW.
        // The time left is 25000 mWh / 10000 mW = 2.5 h = 9000 s.
        Assert.Equal((50000u, 25000u, -10000, 9000u), (state.MaxCapacity, state.RemainingCapacity, state.Rate, state.EstimatedTime));
    }

    [Fact]
    public void StorageCapacityIsFullChargeOverDesignOverNinetyFivePercentAtMostHundred()
    {
        Assert.Equal(84, new BatteryInfo { DesignCapacity = 5000, FullChargeCapacity = 4000 }.storageCapacity());
        // 4900 / 5000 = 98%, over 0.95 about 103, capped to 100. A zero design capacity gives 0
        // rather than a division by zero.
        Assert.Equal(100, new BatteryInfo { DesignCapacity = 5000, FullChargeCapacity = 4900 }.storageCapacity());
        Assert.Equal(0, new BatteryInfo { DesignCapacity = 0, FullChargeCapacity = 4000 }.storageCapacity());
    }

    [Fact]
    public void NBitTwosCompSignsTheTopBit()
    {
        // unchecked((ushort)-1000) is 64536, and with bit 15 set it becomes 64536 - 65536 = -1000.
        Assert.Equal(-1000, BatteryInfo.nBitTwosComp(unchecked((ushort)-1000), 16));
        Assert.Equal(1000, BatteryInfo.nBitTwosComp(1000, 16));
    }
}
