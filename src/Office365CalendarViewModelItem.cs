using System.Drawing;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// A calendar as the add-timeline wizard lists it.
/// </summary>
public class Office365CalendarViewModelItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsChecked { get; set; }
    public Color CalendarColor { get; set; }
}
