/*
 * Shows one status row per environment check and runs all checks in the background, updating rows
 * as results arrive. RunAsync sends the work to the thread pool, and each progress callback is
 * marshalled back to the UI thread through the Dispatcher. The matching CheckRow is found by Key
 * and its properties are swapped, which the list picks up through PropertyChanged. _cts marks a
 * run in progress: a fix or a second run can start only when it is null. The static _open keeps at
 * most one window open through ShowSingle.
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
using ServiceLib.Services;
using v2rayN.Common;
using static v2rayN.Views.NodeDiagnosticWindow;

namespace v2rayN.Views;

/// <summary>
/// 环境检测窗口：逐项检测并显示结果。
/// </summary>
public partial class EnvironmentCheckWindow
{
    /// <summary>
    /// 单检测项状态行。
    /// </summary>
    public sealed class CheckRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts idle: the description stands in for the summary until a result replaces it.
        /// </summary>
        public CheckRow(EnvironmentCheckService.CheckItem item)
        {
            Key = item.Key;
            Title = item.Title;
            _summary = item.Description;
            _details = new();
            _statusText = "";
            _statusBrush = IdleBrush;
            _icon = PackIconKind.CircleOutline;
        }

        /// <summary>
        /// Key matches results from RunAllAsync to this row and is what FixAsync receives.
        /// </summary>
        public string Key { get; }
        public string Title { get; }

        private string _summary;

        public string Summary
        {
            get => _summary;
            private set => Set(ref _summary, value);
        }

        private List<string> _details;

        public List<string> Details
        {
            get => _details;
            private set => Set(ref _details, value);
        }

        private string _statusText;

        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        private Brush _statusBrush;

        public Brush StatusBrush
        {
            get => _statusBrush;
            private set => Set(ref _statusBrush, value);
        }

        private PackIconKind _icon;

        public PackIconKind Icon
        {
            get => _icon;
            private set => Set(ref _icon, value);
        }

        private bool _isRunning;

        public bool IsRunning
        {
            get => _isRunning;
            private set => Set(ref _isRunning, value);
        }

        /// <summary>
        /// Null means no fix is offered; SetRunning clears it so a stale fix cannot be pressed
        /// mid-run.
        /// </summary>
        private string? _fixLabel;

        public string? FixLabel
        {
            get => _fixLabel;
            private set => Set(ref _fixLabel, value);
        }

        public void SetRunning()
        {
            FixLabel = null;
            IsRunning = true;
            StatusText = "检测中";
            StatusBrush = RunBrush;
            Icon = PackIconKind.ProgressClock;
            // A fresh list is a new reference, so Set always raises the change and stale details
            // vanish.
            Details = new();
        }

        public void SetResult(EnvironmentCheckService.CheckResult r)
        {
            IsRunning = false;
            Summary = r.Summary;
            // ToList gives a new list each time, so the reference check in Set never suppresses
            // the update.
            Details = r.Details.ToList();
            FixLabel = r.FixLabel;
            (StatusText, StatusBrush, Icon) = r.Level switch
            {
                EnvironmentCheckService.CheckLevel.Ok => ("正常", OkBrush, PackIconKind.CheckCircleOutline),
                EnvironmentCheckService.CheckLevel.Info => ("提示", RunBrush, PackIconKind.InformationOutline),
                EnvironmentCheckService.CheckLevel.Warn => ("注意", WarnBrush, PackIconKind.AlertCircleOutline),
                _ => ("异常", FailBrush, PackIconKind.CloseCircleOutline)
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only on a real change; CallerMemberName supplies the property
        /// name, e.g. "Summary".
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
    /// Cleared on Closed, so the next ShowSingle builds a new window instead of activating a closed
    /// one.
    /// </summary>
    private static EnvironmentCheckWindow? _open;
    private readonly ObservableCollection<CheckRow> _rows = new();
    private CancellationTokenSource? _cts;

    public EnvironmentCheckWindow()
    {
        InitializeComponent();

        foreach (var item in EnvironmentCheckService.Items)
        {
            _rows.Add(new CheckRow(item));
        }

        lstChecks.ItemsSource = _rows;
        // Each window runs the checks once on first load without a click.
        Loaded += async (_, _) => await RunAsync();
        Closed += (_, _) =>
        {
            // Cancels a running check; RunAsync treats the resulting OperationCanceledException as
            // a normal end.
            _cts?.Cancel();
            _open = null;
        };
    }

    public static void ShowSingle(Window? owner)
    {
        if (_open != null)
        {
            _open.Activate();
            return;
        }

        _open = new EnvironmentCheckWindow();
        // The owner is used only while visible; otherwise the window centres on the screen.
        if (owner != null && owner.IsVisible)
        {
            _open.Owner = owner;
        }
        else
        {
            _open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        _open.Show();
    }

    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync();
    }

    private async void BtnFix_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a run is in progress (_cts not null); the row comes from the button's Tag.
        if (sender is FrameworkElement { Tag: CheckRow row } && _cts == null)
        {
            if (sender is UIElement el)
            {
                el.IsEnabled = false;
            }

            var msg = await EnvironmentCheckService.FixAsync(row.Key);
            NoticeManager.Instance.Enqueue(msg);
            // Re-runs every check so the fixed row, and any row it affects, shows its new state.
            await RunAsync();
            // The re-check may still offer the fix, so the button can be pressed again.
            ((UIElement)sender).IsEnabled = true;
        }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        StringBuilder sb = new();
        // Header line with local time, app version and OS, then one line per row with indented
        // details.
        sb.AppendLine($"环境检测 {DateTime.Now:yyyy-MM-dd HH:mm:ss} · {Utils.GetDisplayVersion()} · {Environment.OSVersion}");
        foreach (var row in _rows)
        {
            sb.AppendLine($"[{row.StatusText}] {row.Title}：{row.Summary}");
            foreach (var d in row.Details)
            {
                sb.AppendLine($"    {d}");
            }
        }

        WindowsUtils.SetClipboardData(sb.ToString());
        NoticeManager.Instance.Enqueue("已复制到剪贴板");
    }

    /// <summary>
    /// 逐项渐进刷新，结束后再按完整结果更新一遍。
    /// </summary>
    private async Task RunAsync()
    {
        // Re-entry guard: a second call during a run returns at once, e.g. a fix arriving after
        // the automatic run started.
        if (_cts != null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        btnStart.IsEnabled = false;
        txtStart.Text = "检测中…";
        txtOverall.Text = "正在检测，通常需要 5–15 秒";
        foreach (var row in _rows)
        {
            row.SetRunning();
        }

        try
        {
            var token = _cts.Token;
            // The progress callback runs off the UI thread, so it is queued on the Dispatcher;
            // results with no matching Key are ignored.
            var results = await Task.Run(() => EnvironmentCheckService.RunAllAsync(
                AppManager.Instance.Config,
                r => Dispatcher.BeginInvoke(() => _rows.FirstOrDefault(x => x.Key == r.Key)?.SetResult(r)),
                token));
            // Back on the UI thread, the complete returned list is applied again so every row ends
            // on its final result, whichever progress callbacks ran.
            foreach (var r in results)
            {
                _rows.FirstOrDefault(x => x.Key == r.Key)?.SetResult(r);
            }

            var bad = results.Count(r => r.Level == EnvironmentCheckService.CheckLevel.Fail);
            var warn = results.Count(r => r.Level == EnvironmentCheckService.CheckLevel.Warn);
            // Info results count as neither; e.g. 2 Fail and 1 Warn give "检测完成：2 项异常，1 项需要注意", and
            // 0 Fail with 3 Warn drops the first part and the comma.
            txtOverall.Text = (bad + warn) == 0
                ? "检测完成，没有发现问题"
                : $"检测完成：{(bad > 0 ? $"{bad} 项异常" : "")}{(bad > 0 && warn > 0 ? "，" : "")}{(warn > 0 ? $"{warn} 项需要注意" : "")}";
        }
        catch (OperationCanceledException)
        {
            // 窗口已关闭
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Environment check", ex);
            txtOverall.Text = $"检测出错：{ex.Message}";
        }
        finally
        {
            // 检测中途结束：还在转圈的项补成结果
            foreach (var row in _rows.Where(r => r.IsRunning))
            {
                // Marks each row still spinning, after a cancel, an error or a result never
                // returned, as Warn "未完成" with no details.
                row.SetResult(new EnvironmentCheckService.CheckResult(row.Key, row.Title, EnvironmentCheckService.CheckLevel.Warn, "未完成", Array.Empty<string>()));
            }

            // Resetting _cts to null reopens the guard for the next run and re-allows fixes.
            _cts?.Dispose();
            _cts = null;
            btnStart.IsEnabled = true;
            txtStart.Text = "重新检测";
        }
    }
}
