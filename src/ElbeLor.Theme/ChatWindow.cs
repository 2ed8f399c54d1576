/*
 * Shows a support-session chat that polls a read callback every second. The message list is
 * redrawn only when the id of the newest message changes. A send goes through the send callback
 * and then triggers an immediate refresh. The `_reading` and `_sending` flags allow only one read
 * and one send at a time. Closing the window stops the timer and cancels the token passed to both
 * callbacks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ElbeLor.Core;

namespace ElbeLor.Theme;

public sealed class ChatWindow : Window
{
    private readonly Func<CancellationToken, Task<SupportSessionStatus>> _read;
    private readonly Func<string, CancellationToken, Task> _send;
    /// <summary>
    /// Cancelled on Closed; it is also checked after each await so a closed window's controls are
    /// not updated.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly StackPanel _messages = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBox _input = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 130, MaxLength = 2000 };
    private readonly TextBlock _status = new() { FontSize = 11, Foreground = Brushes.SlateGray };
    private readonly Button _sendButton = new() { Content = "ارسال پیام" };
    private bool _reading, _sending;
    /// <summary>
    /// Starts at -1 so the first refresh always renders, even an empty list whose latest id is 0.
    /// </summary>
    private long _last = -1;
    public ChatWindow(Func<CancellationToken, Task<SupportSessionStatus>> read, Func<string, CancellationToken, Task> send)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        _read = read; _send = send;
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _sendButton.SetResourceReference(StyleProperty, "IconButton");
        _sendButton.SetResourceReference(TagProperty, "IconSend");
        Title = "ObdeVik · گفت‌وگو"; Width = 460; Height = 600; MinWidth = 380; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var grid = new Grid { Margin = new Thickness(20), FlowDirection = System.Windows.FlowDirection.RightToLeft };
        // Rows: heading, message list filling the remaining height, input box, footer.
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto }) grid.RowDefinitions.Add(new RowDefinition { Height = height });
        var heading = new TextBlock { Text = "گفت‌وگوی جلسه", FontSize = 21, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) };
        grid.Children.Add(heading);
        _scroll = new ScrollViewer { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(_scroll, 1); grid.Children.Add(_scroll);
        Grid.SetRow(_input, 2); grid.Children.Add(_input); AutomationProperties.SetName(_input, "متن پیام");
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(_sendButton, Dock.Left); footer.Children.Add(_sendButton); footer.Children.Add(_status);
        Grid.SetRow(footer, 3); grid.Children.Add(footer);
        Content = grid;
        _sendButton.Click += async (_, _) =>
        {
            if (_sending || string.IsNullOrWhiteSpace(_input.Text)) return;
            _sending = true; _sendButton.IsEnabled = false;
            var body = _input.Text;
            // The box is cleared only if its text is unchanged, so anything typed while the send
            // was pending is kept.
            try { await _send(body, _closing.Token); if (_input.Text == body) _input.Clear(); await RefreshAsync(); }
            catch (Exception ex) { if (!_closing.IsCancellationRequested) _status.Text = ex is OperationCanceledException ? "ارسال متوقف شد." : ex.Message; }
            finally { _sending = false; _sendButton.IsEnabled = true; }
        };
        // The first refresh runs at load rather than waiting a second for the first tick.
        Loaded += async (_, _) => { _timer.Start(); await RefreshAsync(); _input.Focus(); };
        _timer.Tick += async (_, _) => await RefreshAsync();
        Closed += (_, _) => { _timer.Stop(); _closing.Cancel(); };
    }
    private async Task RefreshAsync()
    {
        // A tick that arrives while a read is still pending is dropped, so redraws never overlap.
        if (_reading || _closing.IsCancellationRequested) return;
        _reading = true;
        try
        {
            var status = await _read(_closing.Token);
            // The window may have closed while the read was awaited.
            if (_closing.IsCancellationRequested) return;
            // An empty list gives 0; a redraw happens only when this differs from the previously
            // rendered id.
            var latest = status.Messages.LastOrDefault()?.Id ?? 0;
            // The status line is refreshed on every poll, even when no redraw follows.
            _status.Text = status.Peers.Length == 0 ? "در انتظار طرف مقابل" : "پیام‌ها فقط در همین جلسه نگهداری می‌شوند.";
            if (latest == _last) return;
            _last = latest;
            // Within 60 px of the end counts as at the bottom; for example, ScrollableHeight 500
            // and offset 450 gives 50, so the view follows new messages.
            var atBottom = _scroll.ScrollableHeight - _scroll.VerticalOffset < 60;
            _messages.Children.Clear();
            if (status.Messages.Length == 0)
            {
                var empty = new TextBlock { Text = "پیام خود را بنویسید تا طرف مقابل در برنامه ببیند.", TextWrapping = TextWrapping.Wrap };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                _messages.Children.Add(empty);
            }
            foreach (var message in status.Messages)
            {
                var body = new StackPanel();
                var meta = new TextBlock { Text = message.Sender + " · " + message.Utc.ToLocalTime().ToString("HH:mm"), FontSize = 11 };
                meta.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                body.Children.Add(meta);
                body.Children.Add(new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
                var bubble = new Border { Child = body, CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10) };
                // Messages whose session id is "customer" use the own-message brush; all others
                // use the peer brush.
                bubble.SetResourceReference(Border.BackgroundProperty, message.SessionId == "customer" ? "ChatOwnBrush" : "ChatPeerBrush");
                _messages.Children.Add(bubble);
            }
            // A reader who had scrolled up is not pulled down to the newest message.
            if (atBottom) _scroll.ScrollToEnd();
        }
        catch (Exception ex) { if (!_closing.IsCancellationRequested) _status.Text = ex is OperationCanceledException ? "گفت‌وگو متوقف شد." : ex.Message; }
        finally { _reading = false; }
    }
}
