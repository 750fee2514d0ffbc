using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365TimeZone
{
    /// <summary>The mailbox's time zone, e.g. "W. Europe Standard Time".</summary>
    [JsonPropertyName("value")]
    public string TimeZone { get; set; } = "";
}
