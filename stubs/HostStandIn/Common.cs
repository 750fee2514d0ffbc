// Stands in for the host program, which can't be had here: translation, help topics, commands
// and the user's preferences, plain.
using System;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translations here: each key stands for itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = nameof(HelpAddExchangeTimeline);
        public const string AuthenticationIssues = nameof(AuthenticationIssues);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand
    {
        public DelegateCommand(Action execute) => Execute = execute;

        public Action Execute { get; }
        public bool CanExecute { get; set; }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public interface IPE
    {
        DayStartShift GetDayStartShift();
    }

    /// <summary>The user's preferences: only the day start shift.</summary>
    public class PE : IPE
    {
        public DayStartShift DayStartShift { get; set; } = new();

        public DayStartShift GetDayStartShift() => DayStartShift;
    }
}
