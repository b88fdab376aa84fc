/*
 * A WPF window runs diagnostic tests (latency, TCP and UDP relay, NAT type, download and upload)
 * against one profile and shows each test's status next to a timestamped log. ShowForAsync loads
 * the profile by id and opens the window. The buttons hand a list of TestRow objects to RunAsync,
 * which runs them one after another through NodeDiagnosticService.RunAsync on a thread-pool task.
 * Log lines and interim result text come back through callbacks, and Dispatcher.BeginInvoke moves
 * them onto the UI thread. A per-run CancellationTokenSource and the _busy flag keep a single run
 * active; Stop or closing the window cancels it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;
using v2rayN.Common;
using static ServiceLib.Services.NodeDiagnosticService;

namespace v2rayN.Views;

public partial class NodeDiagnosticWindow
{
    /// <summary>
    /// The profile under test, handed unchanged to every service call.
    /// </summary>
    private readonly ProfileItem _node;

    // Rows and log are updated on the UI thread; the service reports its own
    // progress from a background task, hence the Dispatcher.BeginInvoke calls.
    private readonly ObservableCollection<TestRow> _rows = [];
    private readonly ObservableCollection<LogRow> _log = [];

    /// <summary>
    /// Non-null only while RunAsync is active, so the null-conditional cancels in Stop and Closed
    /// do nothing when idle.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set for the whole run so that a click arriving while a run is in progress returns at once
    /// instead of starting an overlapping run.
    /// </summary>
    private bool _busy;

    public NodeDiagnosticWindow(ProfileItem node)
    {
        InitializeComponent();
        _node = node;

        txtNodeName.Text = node.Remarks.IsNullOrEmpty() ? node.Address : node.Remarks;
        txtNodeInfo.Text = $"{node.ConfigType} · {node.Address}:{node.Port}";
        Title = $"节点诊断 - {txtNodeName.Text}";

        // The first argument is the key the service receives as row.Test; this order is also the
        // order in which Run All executes the tests.
        _rows.Add(new("latency", "延迟",         PackIconKind.Speedometer));
        _rows.Add(new("tcp",     "TCP 中继延迟", PackIconKind.LanConnect));
        _rows.Add(new("udp",     "UDP 中继延迟", PackIconKind.LanPending));
        _rows.Add(new("nat",     "NAT 类型",     PackIconKind.RouterWireless));
        _rows.Add(new("download","下载测速",     PackIconKind.Download));
        _rows.Add(new("upload",  "上传测速",     PackIconKind.Upload));

        lstTests.ItemsSource = _rows;
        lstLog.ItemsSource = _log;

        // Cancelling on close stops a test still running on a background task after the window is
        // gone.
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>弹出诊断窗口，需要先拿到完整节点。</summary>
    public static async Task ShowForAsync(string indexId, Window owner)
    {
        // An empty id and an id with no stored profile both produce the same notice.
        if (indexId.IsNullOrEmpty())
        {
            NoticeManager.Instance.Enqueue(ResUI.PleaseSelectServer);
            return;
        }

        var node = await AppManager.Instance.GetProfileItem(indexId);
        if (node is null)
        {
            NoticeManager.Instance.Enqueue(ResUI.PleaseSelectServer);
            return;
        }

        var window = new NodeDiagnosticWindow(node);
        // The owner is only attached when it is visible; otherwise the window centres itself on
        // screen.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.Show();
    }

    private async void BtnRunAll_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(_rows.ToList());
    }

    private async void BtnRunOne_Click(object sender, RoutedEventArgs e)
    {
        // The per-row button carries its TestRow in Tag, and a sender without one is ignored.
        if (sender is FrameworkElement { Tag: TestRow row })
        {
            await RunAsync([row]);
        }
    }

    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// The text is a header, one line per row with its current result, a blank line, and then every
    /// log entry with its time.
    /// </summary>
    private void BtnCopyLog_Click(object sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{txtNodeName.Text}  ({txtNodeInfo.Text})");
        foreach (var row in _rows)
        {
            sb.AppendLine($"{row.Title}: {row.Result}");
        }

        sb.AppendLine();
        foreach (var line in _log)
        {
            sb.AppendLine($"{line.Time} {line.Text}");
        }

        WindowsUtils.SetClipboardData(sb.ToString());
        NoticeManager.Instance.Enqueue("已复制到剪贴板");
    }

    private void BtnClearLog_Click(object sender, RoutedEventArgs e)
    {
        _log.Clear();
    }

    private async Task RunAsync(List<TestRow> rows)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        SetBusy(true);

        // Called from the service's background task; BeginInvoke queues the UI update without
        // making the service wait.
        void OnProgress(LogLine line)
        {
            Dispatcher.BeginInvoke(() => AddLog(line.Time, line.Level, line.Text));
        }

        try
        {
            // Marking every row pending first lets the sweep after the loop find the rows a stop
            // left unstarted.
            foreach (var row in rows)
            {
                row.SetPending();
            }

            foreach (var row in rows)
            {
                // Only checked between tests; a stop during a test reaches the service through the
                // token instead.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                row.SetRunning();
                AddLog(DateTime.Now, "info", $"── {row.Title} ──");

                try
                {
                    // The token goes both to the service and to Task.Run, where it only prevents
                    // the task from starting if it is already cancelled.
                    var result = await Task.Run(() => NodeDiagnosticService.RunAsync(
                        AppManager.Instance.Config, _node, row.Test, OnProgress,
                        text => Dispatcher.BeginInvoke(() =>
                        {
                            // Interim text can be queued behind the final SetDone, so text
                            // arriving after the row has finished is dropped rather than
                            // overwriting the summary.
                            if (row.IsRunning)
                            {
                                row.Result = text;
                            }
                        }), token), token);

                    row.SetDone(result.Ok, result.Summary);
                    if (!result.Ok)
                    {
                        AddLog(DateTime.Now, "error", result.Summary);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Because of the when filter, only cancellation of this run's token counts as
                    // a stop; any other OperationCanceledException falls through to the general
                    // handler and shows as a failure.
                    row.SetDone(null, "已停止");
                    AddLog(DateTime.Now, "warn", "[Test Cancelled]");
                }
                catch (Exception ex)
                {
                    Logging.SaveLog($"Node diagnostic {row.Test}", ex);
                    row.SetDone(false, ex.Message);
                    AddLog(DateTime.Now, "error", ex.Message);
                }
            }

            //用户中途停了，剩下没跑的标记一下
            foreach (var row in rows.Where(r => r.IsPending))
            {
                // For example, if Run All is stopped during the second of six tests, the catch
                // marks the second row, and rows three to six are still pending and get the
                // stopped text here.
                row.SetDone(null, "已停止");
            }
        }
        finally
        {
            _busy = false;
            // Nulling after Dispose keeps a later Stop or close from touching a disposed source.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Clears CanRun on every row, not only the rows in the current run.
    /// </summary>
    private void SetBusy(bool busy)
    {
        btnRunAll.IsEnabled = !busy;
        btnStop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        foreach (var row in _rows)
        {
            row.CanRun = !busy;
        }
    }

    private void AddLog(DateTime time, string level, string text)
    {
        // Levels "ok", "warn" and "error" get fixed colours; "info" and any other level look up
        // the theme's body brush for each entry.
        _log.Add(new LogRow(
            time.ToString("HH:mm:ss.fff"),
            text,
            level switch
            {
                "ok" => OkBrush,
                "warn" => WarnBrush,
                "error" => FailBrush,
                _ => (Brush)FindResource("MaterialDesignBody")
            }));

        // Once the log holds more than 2000 entries, each new entry removes the oldest one, so the
        // count stays at 2000.
        if (_log.Count > 2000)
        {
            _log.RemoveAt(0);
        }

        scrollMain.ScrollToEnd();
    }

    /// <summary>
    /// Frozen brushes are read-only, which lets every row and log entry share these static
    /// instances.
    /// </summary>
    internal static readonly Brush OkBrush = Frozen("#22A06B");
    internal static readonly Brush FailBrush = Frozen("#E5484D");
    internal static readonly Brush WarnBrush = Frozen("#E8A317");
    internal static readonly Brush IdleBrush = Frozen("#9AA0A6");
    internal static readonly Brush RunBrush = Frozen("#3B82F6");

    private static Brush Frozen(string color)
    {
        // ConvertFromString returns object, so the cast is needed to build the brush.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    //一行测试：图标、标题、结果
    public sealed class TestRow : INotifyPropertyChanged
    {
        private string _result;
        private Brush _statusBrush;
        private Brush _resultBrush;
        private bool _isRunning;
        private bool _canRun;

        /// <summary>
        /// A new row starts idle, runnable and showing its click-to-test prompt.
        /// </summary>
        public TestRow(string test, string title, PackIconKind icon)
        {
            Test = test;
            Title = title;
            Icon = icon;
            _result = "点击测试";
            _statusBrush = IdleBrush;
            _resultBrush = IdleBrush;
            _canRun = true;
        }

        public string Test { get; }

        public string Title { get; }

        public PackIconKind Icon { get; }

        public string Result
        {
            get => _result;
            set => Set(ref _result, value);
        }

        public Brush StatusBrush
        {
            get => _statusBrush;
            private set => Set(ref _statusBrush, value);
        }

        public Brush ResultBrush
        {
            get => _resultBrush;
            private set => Set(ref _resultBrush, value);
        }

        public bool IsRunning
        {
            get => _isRunning;
            private set => Set(ref _isRunning, value);
        }

        public bool CanRun
        {
            get => _canRun;
            set => Set(ref _canRun, value);
        }

        /// <summary>「全部测试」排队到了，还没轮到它。</summary>
        public bool IsPending { get; private set; }

        public void SetPending()
        {
            IsPending = true;
            Result = "等待中";
            StatusBrush = IdleBrush;
            ResultBrush = IdleBrush;
        }

        public void SetRunning()
        {
            IsPending = false;
            IsRunning = true;
            Result = "测试中…";
            StatusBrush = RunBrush;
            ResultBrush = IdleBrush;
        }

        /// <summary>
        /// A null ok means stopped: grey status and grey text. True gives a green status, and false
        /// gives a red status with red result text.
        /// </summary>
        public void SetDone(bool? ok, string text)
        {
            IsPending = false;
            IsRunning = false;
            Result = text;
            StatusBrush = ok is null ? IdleBrush : ok.Value ? OkBrush : FailBrush;
            ResultBrush = ok is false ? FailBrush : IdleBrush;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// An equal value raises no PropertyChanged; the caller's property name is supplied by
        /// CallerMemberName.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Time is stored already formatted with milliseconds, so copying the log needs no further
    /// formatting.
    /// </summary>
    public sealed record LogRow(string Time, string Text, Brush Brush);
}
