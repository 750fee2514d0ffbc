/*
 * Holds one meeting's subject, start, end and cancelled flag; the copy constructor takes all four
 * from another event, and afterwards only Subject can be set, the rest being init-only.
 */
using System;

namespace ManicTime.Office365Calendar;

/// <summary>
/// A meeting with its times in local time.
/// </summary>
public class Office365CalendarEvent
{
    public string? Subject { get; set; }
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public bool IsCancelled { get; init; }

    public Office365CalendarEvent()
    {
    }

    public Office365CalendarEvent(Office365CalendarEvent other)
    {
        Subject = other.Subject;
        StartTime = other.StartTime;
        EndTime = other.EndTime;
        IsCancelled = other.IsCancelled;
    }
}
