/*
 * Runs the customer side of a remote support session. Start generates a session code, asks for
 * optional contact details, takes a device lease, starts the agent and opens a support channel in
 * the session's runtime directory. Agent state changes are marshalled onto the UI thread through
 * the Dispatcher, and they are dropped if the window is closing or the session has been replaced.
 * A one-second timer polls the support channel for connected operators, session duration and new
 * chat messages, and it raises the chat window when something new arrives. EndSession tears down
 * the chat, the channel, the session and the lease in that order; if disposing the session fails,
 * the session stays in place and the window refuses to close.
 */
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using ElbeLor.Core;

namespace ElbeLor.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Non-null from a successful start until the session disposes without error; most handlers
    /// treat it as the "session active" flag.
    /// </summary>
    private NativeAgentSession? _session;
    /// <summary>
    /// Taken for the generated code before the agent starts, and released only after the session
    /// disposes or when start fails.
    /// </summary>
    private DeviceSessionLease? _sessionLease;
    /// <summary>
    /// Carries support status, chat and the permission policy; RefreshSupportSession,
    /// ApplyPermissions and OpenChat do nothing while it is null.
    /// </summary>
    private CustomerClipboard? _clipboard;
    /// <summary>
    /// Set during OnClosing so late callbacks and server checks leave the UI alone.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Set when settings fail to load; it keeps Start disabled and skips the server check.
    /// </summary>
    private bool _configurationError;
    /// <summary>
    /// Ticks from construction onward, but each tick returns early until _clipboard exists.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _sessionTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private Theme.ChatWindow? _chat;
    /// <summary>
    /// Last seen chat revision and highest incoming message id; a rise in either opens the chat.
    /// EndSession resets both to 0, so messages already present in a new session count as new.
    /// </summary>
    private long _chatRevision, _incomingMessage;
    /// <summary>
    /// UTC time an operator was first seen, used as the duration origin when the snapshot lists no
    /// peers with start times.
    /// </summary>
    private DateTime? _operatorSeenAt;

    private ClientSettings _settings = new();

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Theme.ThemeManager.Toggle();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The theme did change; only saving the choice failed, so this is informational.
            MessageBox.Show(this, "تم تغییر کرد، اما انتخاب شما ذخیره نشد.", "PDesk",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    public MainWindow()
    {
        InitializeComponent();
        _sessionTimer.Tick += (_, _) => RefreshSupportSession();
        _sessionTimer.Start();
        // Fail with a user-readable message rather than crashing on a broken
        // settings file.
        try
        {
            // If Load throws, _settings keeps the default instance from its field initializer and
            // Start stays disabled.
            _settings = ClientSettings.Load();
        }
        catch (Exception exception)
        {
            _configurationError = true;
            ErrorText.Text = $"فایل تنظیمات برنامه قابل خواندن نیست: {exception.Message}";
            StartButton.IsEnabled = false;
        }
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_configurationError)
            await RefreshServerStatusAsync();
    }

    private void SetStatus(string text, Color color)
    {
        StatusText.Text = text;
        StatusDot.Fill = new SolidColorBrush(color);
    }

    private async Task RefreshServerStatusAsync()
    {
        // An active session reports its own status, which this check must not overwrite.
        if (_session != null || _isClosing) return;
        SetStatus("در حال بررسی دسترسی سرور…", Color.FromRgb(247, 144, 9));
        try
        {
            var uri = MeshCentralUrl.NormalizeServerUri(_settings.ServerUrl);
            // Caps the TCP probe at 5 seconds; cancellation throws and is reported as unreachable
            // by the catch.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var client = new TcpClient();
            await client.ConnectAsync(uri.Host, uri.Port, timeout.Token);
            // Re-checked after the await, because a session may have started or closing may have
            // begun while connecting.
            if (_session == null && !_isClosing)
                SetStatus(
                    "سرور در دسترس است؛ برای اتصال Agent شروع کنید",
                    Color.FromRgb(116, 135, 153));
        }
        catch
        {
            if (_session == null && !_isClosing)
                SetStatus(
                    "سرور پشتیبانی در دسترس نیست",
                    Color.FromRgb(240, 68, 56));
        }
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session != null) return;
        ErrorText.Text = string.Empty;
        // Disabled at once so a second click cannot start a second session.
        StartButton.IsEnabled = false;
        NativeAgentSession? session = null;
        try
        {
            var code = SessionCode.Generate();
            var request = new SupportRequestWindow(code) { Owner = this };
            // Both Connect and Skip return true; only a cancelled dialog lands here.
            if (request.ShowDialog() != true)
            {
                StartButton.IsEnabled = true;
                return;
            }
            _sessionLease = DeviceSessionLease.Acquire(code);
            session = new NativeAgentSession(code, request.Request);
            // Assigned before the handler is attached so the handler's `_session == session` check
            // matches this session.
            _session = session;
            session.StateChanged += (state, detail) =>
            {
                // The event may arrive off the UI thread. The identity check inside drops events
                // from a session that has since ended or been replaced.
                if (_isClosing || Dispatcher.HasShutdownStarted) return;
                Dispatcher.BeginInvoke(() =>
                {
                    if (!_isClosing && _session == session) ApplyAgentState(session, state, detail);
                });
            };
            AgentRuntime.Start(session, _settings);
            _clipboard = new CustomerClipboard(session.RuntimeDirectory, Dispatcher);
            ApplyPermissions();
            ChatButton.IsEnabled = true;
            StopButton.IsEnabled = true;
            // Placeholder until the agent reports Connected.
            CodeText.Text = "--- --- ---";
            SetStatus("Agent در حال اتصال و ثبت جلسه است…", Color.FromRgb(247, 144, 9));
        }
        catch (Exception exception)
        {
            // Undoes whichever steps completed. The local `session` still holds the instance if
            // the failure came after construction.
            _clipboard?.Dispose();
            _clipboard = null;
            session?.Dispose();
            _sessionLease?.Dispose();
            _sessionLease = null;
            _session = null;
            ErrorText.Text = exception.Message;
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            _ = RefreshServerStatusAsync();
        }
    }
    private void ApplyAgentState(NativeAgentSession session, AgentSessionState state, string? detail)
    {
        // Copy is enabled only while Connected, so the code is handed out only once the agent has
        // registered.
        CopyButton.IsEnabled = state == AgentSessionState.Connected; if (state == AgentSessionState.Connected)
        {
            CodeText.Text = SessionCode.Format(session.Code);
            ErrorText.Text = string.Empty;
            var request = session.Request;
            // The message depends on whether the customer gave contact details in the request
            // dialog.
            SetStatus(
                request?.HasDetails == true
                    ? "متصل است؛ در انتظار کارشناس بمانید و برنامه را باز نگه دارید."
                    : "Agent متصل است؛ کد را به کارشناس اعلام کنید",
                Color.FromRgb(18, 183, 106));
        }
        else if (state == AgentSessionState.Connecting)
            SetStatus("Agent در حال اتصال و ثبت جلسه است…", Color.FromRgb(247, 144, 9));
        else if (state == AgentSessionState.Disconnected)
        {
            // A dropped connection keeps the session and only shows the detail while reconnection
            // is awaited.
            SetStatus("اتصال Agent تأیید نشده؛ تلاش برای اتصال…", Color.FromRgb(247, 144, 9));
            ErrorText.Text = detail ?? string.Empty;
        }
        else
        {
            // Any other state is treated as stopped; the session is ended without clearing the
            // detail shown here.
            SetStatus("Agent متوقف شده است", Color.FromRgb(240, 68, 56));
            ErrorText.Text = detail ?? "Agent به‌صورت غیرمنتظره متوقف شد.";
            EndSession(clearError: false);
        }
    }

    private void FontLicense_Click(object sender, RoutedEventArgs e) => Theme.FontLicense.Show(this);

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || !CopyButton.IsEnabled) return;

        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard.
            Clipboard.SetText(SessionCode.Format(_session.Code));
        }
        catch (Exception exception)
        {
            ErrorText.Text = $"کپی کد انجام نشد: {exception.Message}";
        }
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) => EndSession();

    private void ApplyPermissions()
    {
        // With no session the checkboxes only live in the UI; StartButton_Click applies them once
        // the channel exists.
        if (_clipboard is null) return;
        _clipboard.Support.AllowControl = AllowControlCheck.IsChecked == true;
        _clipboard.Support.AllowFiles = AllowFilesCheck.IsChecked == true;
        _clipboard.Support.AllowClipboard = AllowClipboardCheck.IsChecked == true;
        // A failure here propagates to the caller; Permissions_Click handles it by ending the
        // session.
        _clipboard.SavePolicy();
    }

    private void Permissions_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyPermissions();
            PermissionText.Text = AllowControlCheck.IsChecked == true
                ? "کنترل طبق دسترسی‌های انتخاب‌شده فعال است."
                : "جلسه فقط برای نمایش است؛ ورودی کارشناس متوقف می‌شود.";
        }
        catch (Exception exception)
        {
            // A permission change that cannot be saved ends the session instead, so the support
            // side does not keep access the customer removed.
            EndSession(clearError: false);
            ErrorText.Text = $"تغییر دسترسی ذخیره نشد؛ جلسه برای توقف دسترسی پایان یافت. {exception.Message}";
        }
    }
    private void RefreshSupportSession()
    {
        if (_clipboard is null) return;
        var status = _clipboard.Support.Snapshot();
        var native = _clipboard.NativeStatus();
        // When native status is enforced, its peer list is used as given; otherwise names come
        // from the support snapshot with duplicates removed.
        var names = native.Enforced
            ? native.Peers
            : status.Peers.Select(p => p.Name).Distinct().ToArray();
        PeerText.Text = names.Length == 0
            ? "هنوز کارشناسی متصل نشده است"
            : "کارشناس: " + string.Join("، ", names);
        if (names.Length == 0) _operatorSeenAt = null;
        else _operatorSeenAt ??= DateTime.UtcNow;
        // Example: peers started at 10:00 and 10:05 UTC give since = 10:00, and at 10:30:15 the
        // display reads 00:30:15. The hh format drops whole days.
        var since = status.Peers.Length > 0
            ? status.Peers.Min(p => p.StartedUtc) : _operatorSeenAt;
        DurationText.Text = names.Length > 0 && since is { } s
            ? "مدت جلسه: " + (DateTime.UtcNow - s).ToString(@"hh\:mm\:ss") : "";
        // Messages from "customer" are the user's own and must not pop the chat. DefaultIfEmpty
        // yields 0 when no incoming message exists.
        var latestIncoming = status.Messages.Where(m => m.SessionId != "customer")
            .Select(m => m.Id).DefaultIfEmpty().Max();
        // Compared before the stored values are overwritten, so each increase triggers exactly one
        // opening.
        var opened = status.ChatRevision > _chatRevision || latestIncoming > _incomingMessage;
        _chatRevision = status.ChatRevision;
        _incomingMessage = latestIncoming;
        if (!opened) return;
        OpenChat();
        if (_chat is not null)
        {
            // Both windows are restored from minimized. Topmost is set briefly so the chat comes
            // in front of other applications, then restored.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            if (_chat.WindowState == WindowState.Minimized)
                _chat.WindowState = WindowState.Normal;
            _chat.Show();
            var old = _chat.Topmost;
            _chat.Topmost = true;
            _chat.Activate();
            _chat.Topmost = old;
        }
        System.Media.SystemSounds.Asterisk.Play();
    }

    private void Chat_Click(object sender, RoutedEventArgs e) => OpenChat();

    private void OpenChat()
    {
        if (_clipboard is null) return;
        // Reuses a visible chat rather than opening a second one.
        if (_chat is { IsVisible: true })
        {
            _chat.Activate();
            return;
        }
        // Captures the current channel; the send delegate rejects text once the session has ended
        // or been replaced.
        var session = _clipboard;
        _chat = new Theme.ChatWindow(_ => Task.FromResult(session.Support.Snapshot()),
            (text, ct) =>
            {
                ct.ThrowIfCancellationRequested();
                if (!ReferenceEquals(_clipboard, session))
                    throw new InvalidOperationException("جلسه پایان یافته است.");
                session.Support.CustomerMessage(text);
                return Task.CompletedTask;
            })
        { Owner = this };
        _chat.Show();
    }

    private void EndSession(bool clearError = true)
    {
        // The chat is closed first so it cannot send through a channel that is being disposed.
        _chat?.Close(); _chat = null; _chatRevision = 0; _incomingMessage = 0;
        _operatorSeenAt = null; ChatButton.IsEnabled = false;
        PeerText.Text = "هنوز کارشناسی متصل نشده است"; DurationText.Text = "";
        _clipboard?.Dispose();
        _clipboard = null;
        var session = _session;
        try
        {
            session?.Dispose();
        }
        catch (Exception exception)
        {
            ErrorText.Text = $"پایان ارتباط تأیید نشد: {exception.Message}";
            // Returning early keeps _session, the lease and the Stop button, so the session still
            // counts as active and Stop can be retried.
            return;
        }
        _session = null;
        _sessionLease?.Dispose();
        _sessionLease = null;
        CodeText.Text = "--- --- ---";
        CopyButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        StartButton.IsEnabled = !_configurationError;
        if (clearError) ErrorText.Text = string.Empty;
        // Skipped while closing so no status check runs against a closing window.
        if (!_isClosing) _ = RefreshServerStatusAsync();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        _isClosing = true;
        _sessionTimer.Stop();
        EndSession();
        // The agent did not confirm that it stopped, so the window stays open. _isClosing is reset
        // and the timer restarted so status refreshes keep running.
        if (_session != null)
        {
            // Closing is cancelled because the agent did not confirm it stopped.
            e.Cancel = true;
            _isClosing = false;
            _sessionTimer.Start();
        }
        base.OnClosing(e);
    }

    internal void StopForApplicationExit()
    {
        // The exit path disposes everything without UI updates or error handling.
        _clipboard?.Dispose();
        _session?.Dispose();
        _sessionLease?.Dispose();
        _sessionLease = null;
    }
}
