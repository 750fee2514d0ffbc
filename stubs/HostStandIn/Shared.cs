// Stands in for the host program, which can't be had here: its plug-in start, helpers, logging
// and time types, plain.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public string Spec { get; init; } = "";
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>();
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public class DayStartShift
    {
        public int ShiftSecondsInDay { get; set; }
    }

    public static class DateTimeAdapters
    {
        /// <summary>A date given as yyyyMMdd, plus seconds, in local time.</summary>
        public static DateTime LocalFromDateAndTime(int date, int seconds) =>
            new DateTime(date / 10000, date / 100 % 100, date % 100, 0, 0, 0, DateTimeKind.Local).AddSeconds(seconds);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine(exception);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>"#RRGGBB" as an opaque ARGB value.</summary>
        public static int ToArgb(string color) =>
            RgbValuesToColor(0, 0, 0) | int.Parse(color.TrimStart('#'), NumberStyles.HexNumber);

        public static int RgbValuesToColor(int r, int g, int b) => unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on the thread pool; an error is logged.</summary>
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try { work(); }
            catch (Exception exception) { Logging.ApplicationLog.WriteError(exception); }
        });
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source == null || !source.Any();

        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
