using hpBattery;
using Xunit;

public class BatteryInfoTests
{
    [Fact]
    public void StorageCapacityIsFullChargeOverDesignOverNinetyFivePercentAtMostHundred()
    {
        Assert.Equal(84, new BatteryInfo { DesignCapacity = 5000, FullChargeCapacity = 4000 }.storageCapacity());
        Assert.Equal(100, new BatteryInfo { DesignCapacity = 5000, FullChargeCapacity = 4900 }.storageCapacity());
        Assert.Equal(0, new BatteryInfo { DesignCapacity = 0, FullChargeCapacity = 4000 }.storageCapacity());
    }

    [Fact]
    public void NBitTwosCompSignsTheTopBit()
    {
        Assert.Equal(-1000, BatteryInfo.nBitTwosComp(unchecked((ushort)-1000), 16));
        Assert.Equal(1000, BatteryInfo.nBitTwosComp(1000, 16));
    }
}
