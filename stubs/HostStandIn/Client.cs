// Stands in for the host program, which can't be had here: its client registries, day view,
// wizard base and timeline messaging, plain.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int sortOrder = 0, bool supportsMultipleSources = false)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            SortOrder = sortOrder;
            SupportsMultipleSources = supportsMultipleSources;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int SortOrder { get; }
        public bool SupportsMultipleSources { get; }
        public string? HelpTopic { get; private set; }
        public string? Icon32Path { get; private set; }
        public Func<string>? GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string key, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string key,
            Func<Finkit.ManicTime.Client.Main.Views.WizardModel<Finkit.ManicTime.Client.Main.Views.TimelineEditorWizardState>> factory);
        void RegisterActivityFetcher(string key, IActivityFetcher fetcher);
    }

    /// <summary>Keeps what the plug-in registers, by key, for the host to hand on.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<Finkit.ManicTime.Client.Main.Views.WizardModel<Finkit.ManicTime.Client.Main.Views.TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterDayViewLoader(string key, IDayViewLoader loader) => DayViewLoaders[key] = loader;
        public void RegisterAddTimelineViewModelFactory(string key,
            Func<Finkit.ManicTime.Client.Main.Views.WizardModel<Finkit.ManicTime.Client.Main.Views.TimelineEditorWizardState>> factory) =>
            AddTimelineViewModelFactories[key] = factory;
        public void RegisterActivityFetcher(string key, IActivityFetcher fetcher) => ActivityFetchers[key] = fetcher;
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        /// <summary>No window here: the message goes to standard error.</summary>
        public static void ShowMessage(object owner, string title, string text, MessageButtons buttons) =>
            Console.Error.WriteLine($"{title}: {text}");
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object? tag)
        {
            Activities = activities;
            Folders = folders;
            Tag = tag;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object? Tag { get; }
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);
        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public abstract class WizardModel<T> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<MessageButtons>? CloseRequested;

        public string? Name { get; set; }
        public string? HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public T State { get; set; } = default!;
        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();
        public abstract WizardModel<T> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static Color FromArgb(int argb) => Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class SaveTimelineResult
    {
        public long Timestamp { get; init; }
    }

    /// <summary>No host to send to: a save gives the timeline a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        /// <summary>
        /// The timeline and the cancellation token are not used.
        /// </summary>
        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken) =>
            Task.FromResult(new SaveTimelineResult { Timestamp = DateTime.UtcNow.Ticks });
    }
}
