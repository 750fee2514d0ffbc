using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365CalendarData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>"#RRGGBB", or empty when the calendar has no colour.</summary>
    [JsonPropertyName("hexColor")]
    public string Color { get; set; } = "";

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}
