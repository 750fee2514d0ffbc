// Stands in for the host program, which can't be had here: its timeline and activity types, plain.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Groups;

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Finkit.ManicTime.Plugins.Timelines.Timeline timeline) where T : new();
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDefaultDisplayName;

        public TimelineType(object spec, string name, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            Name = name;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public object Spec { get; }
        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances = true)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => _getDefaultDisplayName();
    }

    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            DisplayName = getDefaultDisplayName(this);
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string? DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string? SourceTypeName { get; set; }
        public string? SourceAddress { get; set; }
        public long Timestamp { get; set; }
        public ConcurrentDictionary<string, object> Properties { get; } = new();

        public T? GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public class ActivityTimeline : Timeline
    {
        public ActivityTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        /// <summary>The name of an activity that has none of its own.</summary>
        public string EmptyActivityName { get; set; } = "";
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string sourceTypeName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string key, Func<Timeline> factory);
        void RegisterTimelineEntityFactory(string key, Func<object> factory);
    }

    /// <summary>
    /// Keeps what the plug-in registers; creates timelines and their entities through the
    /// factories registered under the timeline's key.
    /// </summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<object>> EntityFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;
        public void RegisterTimelineFactory(string key, Func<Timeline> factory) => TimelineFactories[key] = factory;
        public void RegisterTimelineEntityFactory(string key, Func<object> factory) => EntityFactories[key] = factory;

        public Timeline Create(string typeName, string sourceTypeName)
        {
            var timeline = TimelineFactories[typeName]();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : new() =>
            EntityFactories.TryGetValue(timeline.TimelineType.Name, out var factory) && factory() is T entity
                ? entity
                : new T();
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string? DisplayName { get; set; }
        public Group? Grammar { get; set; }

        /// <summary>An activity with no grammar, as the entity factory makes it, is a gap.</summary>
        public bool IsGap => Grammar == null;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}
