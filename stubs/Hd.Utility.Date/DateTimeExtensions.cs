// Stand-in for Hd.Utility.Date: start and end of a day.
namespace Hd.Utility.Date;

public static class DateTimeExtensions
{
    public static DateTime? Begin(this DateTime? date) => date?.Date;

    public static DateTime? End(this DateTime? date) => date?.Date.AddDays(1).AddTicks(-1);
}
