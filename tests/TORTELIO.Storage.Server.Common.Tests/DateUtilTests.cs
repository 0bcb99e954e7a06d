using TORTELIO.Storage.Server.Common.Utilities;

namespace TORTELIO.Storage.Server.Common.Tests;

public class DateUtilTests
{
    [Fact]
    public void LateDecemberAndEarlyJanuaryGetTheirIsoWeeks()
    {
        // 30 December 2024 is a Monday of ISO week 1 of 2025; 1 January 2027 is a Friday of week 53 of 2026.
        Assert.Equal(1, DateUtil.Iso8601WeekNumber(new DateTime(2024, 12, 30)));
        Assert.Equal(53, DateUtil.Iso8601WeekNumber(new DateTime(2027, 1, 1)));
        Assert.Equal(1, DateUtil.GetWeekOfMonth(new DateTime(2027, 1, 4)));
        Assert.Equal(2, DateUtil.GetWeekOfMonth(new DateTime(2027, 1, 11)));
        Assert.Equal(5, DateUtil.GetWeekOfMonth(new DateTime(2025, 12, 29)));
    }
}
