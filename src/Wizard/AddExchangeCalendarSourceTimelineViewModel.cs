/*
 * Wizard page that creates or edits an Exchange calendar timeline. It authenticates through Office
 * 365, loads the mailbox's calendars for the user to tick, and writes the title, update interval,
 * credentials and chosen calendar ids onto a timeline in the wizard state. When an existing
 * timeline is edited, OnViewLoaded copies its values into the bound properties, passes the
 * timeline to the credentials object and starts the connection test at once. For a new timeline,
 * the user starts that test through TestConnectionCommand. Saving runs when the wizard calls
 * CanMoveToNextPage, and it fails if no calendar is ticked.
 */
#nullable disable
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly Office365Authentication _authentication;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _calendarService;

    /// <summary>
    /// Set to true only in OnViewLoaded for an edited timeline. TestConnection passes its negation
    /// to RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one passes false.
    /// </summary>
    private bool _refreshTokenOnStart;
    private DelegateCommand _testConnectionCommand;
    private string _updateInterval;
    private string _title;
    private bool _connectionStatusVisible;
    private bool _isAuthSuccess;
    private Exception _error;
    private bool _noCalendarsSelectedMessageVisible;
    private string _connectionErrorHelpTopic;
    private bool _calendarListVisible;
    private Office365CalendarViewModelItem[] _calendarList;
    /// <summary>
    /// Non-null only while TestConnection is running. OnCancel checks it to tell whether a test is
    /// in progress.
    /// </summary>
    private CancellationTokenSource _cancelTestConnection;

    public DelegateCommand TestConnectionCommand
    {
        get => _testConnectionCommand;
        set => _testConnectionCommand = value;
    }

    /// <summary>
    /// Holds the interval as text in whole seconds for binding. It is parsed only when saving.
    /// </summary>
    public string UpdateInterval
    {
        get => _updateInterval;
        set
        {
            // Each setter skips the change notification when the value is equal. For Error and
            // CalendarList this comparison is by reference.
            if (_updateInterval == value)
                return;
            _updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value)
                return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value)
                return;
            _connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public bool IsAuthSuccess
    {
        get => _isAuthSuccess;
        set
        {
            if (_isAuthSuccess == value)
                return;
            _isAuthSuccess = value;
            OnPropertyChanged(nameof(IsAuthSuccess));
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value)
                return;
            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    public bool NoCalendarsSelectedMessageVisible
    {
        get => _noCalendarsSelectedMessageVisible;
        set
        {
            if (_noCalendarsSelectedMessageVisible == value)
                return;
            _noCalendarsSelectedMessageVisible = value;
            OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => _connectionErrorHelpTopic;
        set
        {
            if (_connectionErrorHelpTopic == value)
                return;
            _connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    public bool CalendarListVisible
    {
        get => _calendarListVisible;
        set
        {
            if (_calendarListVisible == value)
                return;
            _calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    /// <summary>
    /// The list is replaced as a whole by GetCalendarViewModelItems. SaveTimeline reads the
    /// IsChecked flag of each item.
    /// </summary>
    public Office365CalendarViewModelItem[] CalendarList
    {
        get => _calendarList;
        set
        {
            if (_calendarList == value)
                return;
            _calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
        Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
    {
        _timelineFactory = timelineFactory;
        _credentials = credentials;
        _authentication = authentication;
        _calendarService = office365CalendarService;
        // The save fallback uses a different key, "Exchange calendar timeline name". It does not
        // reuse this one.
        Name = Translation.Current["Exchange mailbox timeline name"];
        Title = Translation.Current["Exchange mailbox timeline name"];
        UpdateInterval = "30";
        HelpTopic = WebTopics.HelpAddExchangeTimeline;
        IsAuthSuccess = false;

        // The command starts enabled for a new timeline. For an edit, OnViewLoaded disables it,
        // and it is enabled again only after a failed test.
        TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        if (State.EditedTimeline != null)
        {
            // An empty stored name is displayed as a placeholder. On save, an empty Title or the
            // placeholder falls back to a default name instead.
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["- No title -"] : State.EditedTimeline.DisplayName;
            var source = (ExchangeCalendarTimeline)State.EditedTimeline;

            // For example, a 30-minute interval is shown as "1800".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

            // Credentials are taken from the timeline only when it holds an access token.
            // Otherwise the shared credentials are left as they are.
            if (source.AccessToken != null)
            {
                _credentials.SetGlobalCredentialsFromTimelineOptions(source);
            }

            // This must be set before the call below so that the first refresh passes false.
            _refreshTokenOnStart = true;

            TestConnectionCommand.CanExecute = false;

            // TestConnection is async void, so loading does not wait for the refresh or the
            // calendar fetch to finish.
            TestConnection();
        }
    }

    private async void TestConnection()
    {
        try
        {
            // These reset the visible result of any previous attempt before a new one starts.
            ConnectionStatusVisible = false;
            Error = null;
            NoCalendarsSelectedMessageVisible = false;

            IsRefreshing = true;
            // A new source is created for each run, and OnCancel can cancel it. Because of
            // ConfigureAwait(false), the code after the awaits is not bound to the UI context.
            _cancelTestConnection = new CancellationTokenSource();
            ShowCancelButton = true;
            await _authentication.RefreshTokenSilentlyAsync(_refreshTokenOnStart == false, _cancelTestConnection.Token).ConfigureAwait(false);

            await GetCalendarViewModelItems().ConfigureAwait(false);

            // This is reached only when both the token refresh and the calendar fetch succeed.
            IsAuthSuccess = true;
        }
        catch (Exception ex)
        {
            // Any exception from the refresh or the fetch is shown and logged. It also hides the
            // calendar list and re-enables the test command through the UI dispatcher.
            Error = ex;
            ApplicationLog.WriteError(ex);
            IsAuthSuccess = false;
            ConnectionStatusVisible = true;
            CalendarListVisible = false;
            Application.Current.Dispatcher.Invoke(EnableTestConnectionCommand);
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            // Clearing the field tells OnCancel that no test is running anymore.
            _cancelTestConnection = null;
        }
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The returned task completes on a worker thread, while the save itself runs synchronously
        // on the UI thread through the dispatcher.
        return Task.Run(SaveTimelineWithWpfDispatcher);
    }

    /// <summary>
    /// This re-ticks stored selections. For example, stored ids {a, c} with fetched calendars a, b
    /// and c leave a and c checked. A new timeline starts with nothing checked.
    /// </summary>
    private async Task GetCalendarViewModelItems()
    {
        var timelineSource = (ExchangeCalendarTimeline)State.EditedTimeline;
        CalendarList = await _calendarService.GetCalendarViewModelItems();

        if (timelineSource != null && timelineSource.SelectedCalendars != null)
        {
            CalendarList.Each(d =>
            {
                if (timelineSource.SelectedCalendars.Contains(d.Id))
                    d.IsChecked = true;
            });
        }

        CalendarListVisible = true;
    }

    private int GetTimelineColor()
    {
        if (State.EditedTimeline != null)
        {
            // An edited timeline keeps its existing color.
            return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }

        // A new timeline gets the fixed color built from RGB 218, 55, 40.
        return ColorHelper.RgbValuesToColor(218, 55, 40);
    }

    private bool SaveTimeline()
    {
        try
        {
            ExchangeCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarPluginConstants.ExchangeCalendar, ExchangeCalendarPluginConstants.ExchangeCalendar);
                timeline.SourceTypeName = ExchangeCalendarPluginConstants.ExchangeCalendar;
            }
            else
            {
                timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            }
            // An empty title or the "- No title -" placeholder shown in OnViewLoaded is replaced
            // by the default name.
            timeline.DisplayName = string.IsNullOrEmpty(Title) || Title == Translation.Current["- No title -"] ? Translation.Current["Exchange calendar timeline name"] : Title;
            // SaveTimelineOnUiThread has already reset any non-integer text to "30". For example,
            // "45" becomes 45 seconds.
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 30 : int.Parse(UpdateInterval));
            // These two entries are dropped from the property bag before the current credential
            // values are written.
            timeline.Properties.TryRemove("TokenCache", out _);
            timeline.Properties.TryRemove("RefreshToken", out _);

            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            timeline.Color = GetTimelineColor();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
            timeline.AccessToken = _credentials.AccessToken;
            if (_credentials.SerializedTokenCache != null)
            {
                // Each element of the serialized cache is stored as an int. When the cache is
                // null, the timeline keeps its previous value.
                timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
            }
            timeline.SourceAddress = "";

            var calendars = CalendarList.Where(d => d.IsChecked).ToArray();
            // On an edited timeline, the fields above have already been changed on the same object
            // when this returns false. It is only not passed to State.
            if (!calendars.Any())
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["Notice"], Translation.Current["No calendars selected. Please select at least one calendar from the list"], MessageButtons.Ok);
                NoCalendarsSelectedMessageVisible = true;
                return false;
            }

            NoCalendarsSelectedMessageVisible = false;
            timeline.SelectedCalendars = calendars.Select(d => d.Id).ToArray();

            // A new timeline is added to the state, and an existing one is updated.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }
        }
        catch (Exception ex)
        {
            // Any exception during saving marks authentication as failed and keeps the wizard on
            // this page.
            IsAuthSuccess = false;
            Error = ex;
            return false;
        }

        return true;
    }

    /// <summary>
    /// This is the final page, so there is nothing to move to.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        // A local copy is taken so that the checks and calls use one instance even if
        // TestConnection's finally clears the field at the same time. Closing is requested only
        // when a test was in progress.
        var cancelTestConnection = _cancelTestConnection;
        if (cancelTestConnection != null)
        {
            cancelTestConnection.Cancel();
            cancelTestConnection.Dispose();

            OnCloseRequested(MessageButtons.Cancel);
        }
    }

    private bool EnableTestConnectionCommand()
    {
        // Callers reach this through Dispatcher.Invoke, and the returned value is not used.
        TestConnectionCommand.CanExecute = true;
        return true;
    }

    private bool SaveTimelineWithWpfDispatcher()
    {
        return Application.Current.Dispatcher.Invoke(SaveTimelineOnUiThread);
    }

    private bool SaveTimelineOnUiThread()
    {            
        // Text that is empty or not an integer, such as "abc", is reset to "30" before saving.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
        {
            UpdateInterval = "30";
        }

        if (SaveTimeline())
        {
            return true;
        }

        // The connection status is shown only when the failure was not the "no calendars selected"
        // case.
        ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;

        return false;
    }
}
