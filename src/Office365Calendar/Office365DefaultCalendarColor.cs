using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Office365Calendar;

/// <summary>
/// The colour of a calendar that has none of its own: the blue of the default groups.
/// </summary>
public static class Office365DefaultCalendarColor
{
    public static int Get() => ColorHelper.RgbValuesToColor(27, 160, 225);
}
