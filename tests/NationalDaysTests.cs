/*
 * NationalDays.For names a holiday on its date and on the day before, and returns null for the day
 * after and for other dates.
 */
using NorbeNor;
using Xunit;

public class NationalDaysTests
{
    [Fact]
    public void DayAndItsEveMatchOtherDaysDoNot()
    {
        Assert.Equal("29 Ekim Cumhuriyet Bayramı", NationalDays.For(new DateTime(2026, 10, 29)));
        Assert.Equal("29 Ekim Cumhuriyet Bayramı", NationalDays.For(new DateTime(2026, 10, 28)));
        Assert.Null(NationalDays.For(new DateTime(2026, 10, 30)));
        Assert.Null(NationalDays.For(new DateTime(2026, 1, 1)));
    }
}
