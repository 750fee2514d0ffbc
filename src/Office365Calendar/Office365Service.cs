namespace ManicTime.Office365Calendar;

public static class Office365Service
{
    /// <summary>
    /// When set, cancelled meetings are marked "(cancelled)".
    /// </summary>
    public static bool DebugMode { get; set; }
}
