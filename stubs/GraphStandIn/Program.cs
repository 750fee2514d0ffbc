// Stands in for Microsoft Graph v1.0, which can't be had here. It serves the three calls that the
// plug-in makes (the calendars, a calendar's events in a range, the mailbox time zone) from a JSON
// data file, to the one bearer token that it is started with, on 127.0.0.1 only.
// Usage: GraphStandIn <data.json> <token> [port] [events a page]
using System.Text.Json;

var app = GraphStandIn.Create(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 5080,
    args.Length > 3 ? int.Parse(args[3]) : 10);
app.Run();

public static class GraphStandIn
{
    public static WebApplication Create(string dataFile, string token, int port, int pageSize)
    {
        var data = JsonSerializer.Deserialize<MailboxData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != $"Bearer {token}")
            {
                await Error(context, 401, "InvalidAuthenticationToken", "Access token is empty or not valid.");
                return;
            }
            await next();
        });

        var me = app.MapGroup("/v1.0/me");
        // Calendars carry only these four fields, where a Graph calendar also has others such as
        // owner and canEdit.
        me.MapGet("/calendars", () => new
        {
            value = data.Calendars.Select(c => new { c.Id, c.Name, c.HexColor, c.IsDefaultCalendar })
        });
        me.MapGet("/mailboxSettings/timeZone", () => new { value = data.TimeZone });
        me.MapGet("/calendars/{id}/calendarView", async (HttpContext context, string id, DateTimeOffset startDateTime,
            DateTimeOffset endDateTime, int? skip) =>
        {
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (calendar == null)
            {
                await Error(context, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return;
            }

            var events = calendar.Events.Where(e => e.Start < endDateTime && e.End > startDateTime).ToArray();
            var from = skip ?? 0;
            var page = new Dictionary<string, object>
            {
                ["value"] = events.Skip(from).Take(pageSize).Select(e => new
                {
                    e.Id, e.Subject, e.IsCancelled, e.IsAllDay, start = GraphTime(e.Start), end = GraphTime(e.End)
                })
            };
            if (from + pageSize < events.Length)
                page["@odata.nextLink"] = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}" +
                    $"?startDateTime={Uri.EscapeDataString(startDateTime.ToString("o"))}" +
                    $"&endDateTime={Uri.EscapeDataString(endDateTime.ToString("o"))}&skip={from + pageSize}";
            await context.Response.WriteAsJsonAsync(page);
        });
        return app;
    }

    /// <summary>
    /// Times are always in UTC; Graph would use the zone named by a Prefer: outlook.timezone
    /// request header, which this stub does not read.
    /// </summary>
    private static object GraphTime(DateTimeOffset time) =>
        new { dateTime = time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" };

    private static Task Error(HttpContext context, int status, string code, string message)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { error = new { code, message } });
    }

    private record MailboxData(string TimeZone, Calendar[] Calendars);
    private record Calendar(string Id, string Name, string HexColor, bool IsDefaultCalendar, CalendarEvent[] Events);
    private record CalendarEvent(string Id, string? Subject, DateTimeOffset Start, DateTimeOffset End, bool IsCancelled, bool IsAllDay);
}
