/*
 * Prints what the battery library reports: first the system-wide state, filled into a stack struct
 * through its address, then each battery in the linked list from GetBatteries, with its
 * capacities, voltages, cells and test results.
 */
using System;
using hpBattery;

unsafe
{
    SYSTEM_BATTERY_STATE state;
    // The call writes into the struct through its address, and the returned status is only
    // printed, not checked.
    int status = BatteryInfo.GetSystemBatteryStatus(&state);
    Console.WriteLine($"System battery state (status {status}):");
    Console.WriteLine($"  AcOnLine {state.AcOnLine}, BatteryPresent {state.BatteryPresent}, Charging {state.Charging}, Discharging {state.Discharging}, Tag {state.Tag}");
    Console.WriteLine($"  MaxCapacity {state.MaxCapacity} mWh, RemainingCapacity {state.RemainingCapacity} mWh, Rate {state.Rate} mW");
    Console.WriteLine($"  EstimatedTime {state.EstimatedTime} s, DefaultAlert1 {state.DefaultAlert1}, DefaultAlert2 {state.DefaultAlert2}");
}

BatteryInfo battery = BatteryInfo.GetBatteries();
if (battery == null) Console.WriteLine("No battery answers.");
// Each node links to the next through nextBat, and the last one holds null, which ends the loop.
// With no battery the loop never runs.
for (; battery != null; battery = battery.nextBat)
{
    Console.WriteLine($"Battery {battery.SubTable} (Source {battery.Source}, Table {battery.Table}): serial number {battery.SerialNumber}, manufacturer {battery.ManufactureName}");
    Console.WriteLine($"  DesignCapacity {battery.DesignCapacity}, FullChargeCapacity {battery.FullChargeCapacity}, RemainingCapacity {battery.RemainingCapacity}, MaxError {battery.MaxError}, CycleCount {battery.CycleCount}");
    Console.WriteLine($"  Temperature {battery.Temperature}, TerminalVoltage {battery.TerminalVoltage}, Current {battery.Current}, DesignVoltage {battery.DesignVoltage}, Status 0x{battery.Status:X4}");
    Console.WriteLine($"  CellVoltage1..4 {battery.CellVoltage1} {battery.CellVoltage2} {battery.CellVoltage3} {battery.CellVoltage4}");
    Console.WriteLine($"  TestResult {battery.TestResult}, Capacity {battery.Capacity}%, Charge {battery.Charge}%");
}
