/*
 * Pairs one calendar's data with the array of events read for it.
 */
namespace ManicTime.Office365Calendar.Models;

public record CalendarWithItems(Office365CalendarData CalendarData, CalendarItem[] Items);
