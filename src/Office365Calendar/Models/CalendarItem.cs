using System;

namespace ManicTime.Office365Calendar.Models;

public class CalendarItem
{
    public string? Subject { get; set; }
    public bool IsCancelled { get; set; }
    public DateTimeTimeZone Start { get; set; } = new();
    public DateTimeTimeZone End { get; set; } = new();
}

/// <summary>
/// A time as Graph gives it: in UTC unless another zone was asked for.
/// </summary>
public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
}
