/*
 * Hosts the scan window: a button starts ScanEngine.RunAsync, engine Progress events update the
 * stage and percentage labels, and the returned snapshot and findings are kept in fields that
 * PaintResults, ApplyFilter and Export_Click all read. A non-null _cts marks a scan in flight and
 * is what Stop_Click cancels. Colours are looked up by resource key from whichever Light or Dark
 * dictionary is active, so switching theme only needs a swap and a repaint. The theme choice is
 * saved to a per-user text file and read back before the XAML loads.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SiegeChecker.Core;
using SiegeChecker.Models;

namespace SiegeChecker;

public partial class MainWindow : Window
{
    private readonly ScanEngine _engine = new();
    /// <summary>
    /// Non-null only while a scan runs; Scan_Click uses it as a re-entry guard and clears it in its
    /// finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Findings of the last completed scan, shared by the painting, filtering, clearing and export
    /// code; an empty list means there is nothing to show or export.
    /// </summary>
    private List<Detection> _all = new();
    private SystemSnapshot? _snap;
    /// <summary>
    /// Risk score of _all as computed by ScanEngine.RiskScore, shown by PaintResults and
    /// ApplyFilter and written into exported reports.
    /// </summary>
    private int _score;
    private bool _dark;

    // Persisted theme preference (per-user, like a settings file).
    private static string ThemeFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SiegeChecker", "theme.txt");

    public MainWindow()
    {
        _dark = false; // overridden below by the saved preference
        // Any read failure, such as a missing file, leaves light; otherwise only the text "dark",
        // after trimming and in any case, selects dark.
        try { _dark = File.ReadAllText(ThemeFile).Trim().Equals("dark", StringComparison.OrdinalIgnoreCase); }
        catch { /* no saved pref -> light */ }
        // Runs before InitializeComponent so the window's first layout already resolves its
        // brushes from the chosen palette.
        ApplyThemeDict(_dark);
        InitializeComponent();

        // Dispatcher.Invoke runs the label updates on the UI thread whichever thread raises
        // Progress, and the raising thread waits until they finish.
        _engine.Progress += (stage, pct) => Dispatcher.Invoke(() =>
        {
            StageLabel.Text = stage;
            ScanBar.Value = pct;
            PctLabel.Text = pct + "%";
            StatusText.Text = "SiegeChecker.world • " + stage;
        });

        Loaded += (_, _) =>
        {
            SysMachine.Text = Environment.MachineName + "  •  " + Environment.UserName;
            // The admin check is allowed to fail silently, leaving the badge in its XAML state.
            try { if (ProcessIntel.IsAdmin()) AdminBadge.Visibility = Visibility.Visible; } catch { }
            Results.ItemsSource = null;
        };
    }

    /// <summary>
    /// Swap the app palette by replacing merged dictionary [0].
    /// DynamicResource bindings everywhere repaint instantly.
    /// </summary>
    private void ApplyThemeDict(bool dark)
    {
        _dark = dark;
        // Assumes the application resources already hold at least one merged dictionary, because
        // index 0 is replaced rather than added.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"Themes/{(dark ? "Dark" : "Light")}.xaml", UriKind.Relative),
        };
    }

    /// <summary>
    /// Brightness toggle: flips Light↔Dark, restyles the whole app
    /// and persists the choice.
    /// </summary>
    private void Invert_Click(object sender, RoutedEventArgs e)
    {
        ApplyThemeDict(!_dark);
        try
        {
            // The folder under ApplicationData may not exist yet, and WriteAllText would fail
            // without it.
            Directory.CreateDirectory(Path.GetDirectoryName(ThemeFile)!);
            File.WriteAllText(ThemeFile, _dark ? "dark" : "light");
        }
        catch { /* ignore */ }
        if (_all.Count > 0) PaintResults(); // re-tint severity colours + verdict for the new palette
    }

    private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // A double-click toggles maximise; a single left press starts a window drag, and other
            // buttons are ignored.
            if (e.ClickCount == 2) ToggleMax();
            else DragMove();
        }
    }
    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Max_Click(object sender, RoutedEventArgs e) => ToggleMax();
    private void ToggleMax() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ---------------------------------------------------------- scan flow
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a scan is already running.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        bool deep = true;
        BtnScan.IsEnabled = false;
        BtnStop.IsEnabled = true;
        BtnScan.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, 0.5, TimeSpan.FromMilliseconds(450))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

        // Old results are wiped before awaiting, so a failed or cancelled scan never leaves the
        // previous findings on screen.
        _all.Clear();
        Results.ItemsSource = null;
        _score = 0;
        RiskNumber.Text = "…";
        VerdictText.Text = "SCANNING…";
        CountLine.Text = "scan running…";

        try
        {
            var (snap, all) = await _engine.RunAsync(deep, _cts.Token);
            _snap = snap;
            _all = all;
            _score = ScanEngine.RiskScore(all);
            PaintResults();
            // CountUp swallows its own cancellation, so a Stop during the count-up keeps these
            // results and still goes on to ApplyFilter.
            await CountUp(_score, _cts.Token);
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
            Clear_Click(sender, e); // back to idle: nothing was kept of this scan
            StageLabel.Text = "Scan cancelled.";
            StatusText.Text = "SiegeChecker.world • cancelled";
        }
        catch (Exception ex)
        {
            StageLabel.Text = "Scan failed: " + ex.Message;
            StatusText.Text = "SiegeChecker.world • error";
            MessageBox.Show(this, "Scan failed:\n" + ex.Message, "SiegeChecker.world",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success, cancel and error alike, returning the buttons to idle and ending
            // the pulsing opacity animation.
            _cts?.Dispose();
            _cts = null;
            BtnScan.BeginAnimation(OpacityProperty, null);
            BtnScan.Opacity = 1;
            BtnScan.IsEnabled = true;
            BtnStop.IsEnabled = false;
        }
    }

    private void PaintResults()
    {
        // Nothing to paint until a scan has produced a snapshot.
        if (_snap == null) return;
        var s = _snap;

        // System card.
        SysMachine.Text = s.Machine + "  •  " + s.User;
        SysBoot.Text = s.BootTime.ToString("F");
        // Seconds are dropped: an uptime of 1 day 2:30:45 shows as "1d 2h 30m".
        SysUptime.Text = $"{s.Uptime.Days}d {s.Uptime.Hours}h {s.Uptime.Minutes}m";
        SysProcs.Text = $"{s.ProcessCount} live";
        PaintOnOff(SysSecure, s.SecureBoot);
        PaintOnOff(SysDefender, s.DefenderRt);
        if (!s.ExclusionsReadable)
        {
            SysExcl.Text = "exclusions: unreadable — run as Admin";
            // Unreadable exclusions use the same colour as the clean case, not the warning colour.
            SysExcl.Foreground = Th("ExclOk");
        }
        else if (s.SuspiciousExclusions > 0)
        {
            SysExcl.Text = $"exclusions: {s.ExclusionCount} ({s.SuspiciousExclusions} SUSPICIOUS)";
            SysExcl.Foreground = Th("ExclBad");
        }
        else
        {
            SysExcl.Text = $"exclusions: {s.ExclusionCount} (clean)";
            SysExcl.Foreground = Th("ExclOk");
        }
        if (s.IsAdmin) AdminBadge.Visibility = Visibility.Visible;

        // Risk + verdict.
        RiskBar.Value = _score;
        string verdict = ScanEngine.Verdict(_score);
        VerdictText.Text = verdict;
        VerdictBadge.Background = VerdictBrush(verdict);
        VerdictText.Foreground = VerdictInk(verdict);
        // Scores of 25 and above are tinted with the danger brush.
        RiskNumber.Foreground = _score >= 25 ? Th("RiskDanger") : Th("RiskNormal");
        RiskNumber.Text = _score.ToString();

        // "high+" counts findings whose Severity is High or above in enum order.
        CountLine.Text = $"{_all.Count} findings • full • {_all.Count(d => d.Severity >= Severity.High)} high+";
        StatusText.Text = $"SiegeChecker.world • done — {_score}/100 [{verdict}]";
        StageLabel.Text = $"Done — {_score}/100 [{verdict}]. Review red items first.";
    }

    private async Task CountUp(int target, CancellationToken ct)
    {
        try
        {
            // At most 40 frames of 18 ms each, and at least one. For a target of 100 there are 40
            // steps and frame 1 shows 100*1/40 = 2; for 7 there are 7 steps showing 1 to 7; for 0
            // one frame shows 0.
            int steps = Math.Clamp(target, 1, 40);
            for (int i = 1; i <= steps; i++)
            {
                ct.ThrowIfCancellationRequested();
                RiskNumber.Text = (target * i / steps).ToString();
                await Task.Delay(18, ct);
            }
            // Not reached when cancelled, so the number can stop partway through the count.
            RiskNumber.Text = target.ToString();
        }
        catch (OperationCanceledException) { }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Cancel can throw if the source was disposed between the null check and the call; the
        // exception is ignored.
        try { _cts?.Cancel(); } catch { }
    }

    // ----------------------------------------------------------- helpers
    private static void PaintOnOff(System.Windows.Controls.TextBlock tb, bool? v)
    {
        // Three states: true, false and null, where null means the value could not be determined.
        if (v == true) { tb.Text = "ON"; tb.Foreground = Th("OnText"); }
        else if (v == false) { tb.Text = "OFF"; tb.Foreground = Th("OffText"); }
        else { tb.Text = "n/a"; tb.Foreground = Th("NaText"); }
    }
    // Resource keys resolve against the ACTIVE theme dictionary,
    // so these brushes flip Light/Dark automatically.
    private static Brush VerdictBrush(string v) => Th(v switch
    {
        "CLEAN" => "VerdictCleanBg",
        "LOW" => "VerdictLowBg",
        "SUSPICIOUS" => "VerdictSuspBg",
        "HIGH RISK" => "VerdictHighBg",
        _ => "VerdictCritBg",
    });
    /// <summary>
    /// Only CLEAN and LOW have their own ink; every other verdict shares the critical ink.
    /// </summary>
    private static Brush VerdictInk(string v) => Th(v switch
    {
        "CLEAN" => "VerdictCleanInk",
        "LOW" => "VerdictLowInk",
        _ => "VerdictCritInk",
    });

    /// <summary>
    /// A missing key, or a resource that is not a Brush, falls back to gray instead of throwing.
    /// </summary>
    private static Brush Th(string key) => Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

    // ----------------------------------------------- category view filter
    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        if (Results == null) return; // can fire during InitializeComponent, before Results is connected
        IEnumerable<Detection> v = _all;
        string label = "all";
        // The first checked category button wins in this order; if none is checked every finding
        // is shown. Categories must match these strings exactly.
        if (NavShell.IsChecked == true) { v = v.Where(d => d.Category == "Shellcode"); label = "shellcode"; }
        else if (NavLoad.IsChecked == true) { v = v.Where(d => d.Category == "Loaders"); label = "loaders"; }
        else if (NavCrusader.IsChecked == true) { v = v.Where(d => d.Category == "Crusader"); label = "crusader"; }
        else if (NavUrl.IsChecked == true) { v = v.Where(d => d.Category == "URL Traces"); label = "url traces"; }
        else if (NavHooks.IsChecked == true) { v = v.Where(d => d.Category == "R6 Hooks"); label = "r6 hooks"; }
        else if (NavDma.IsChecked == true) { v = v.Where(d => d.Category == "DMA"); label = "dma"; }

        var list = v.ToList();
        Results.ItemsSource = list;
        FilterLabel.Text = $"showing: {label} ({list.Count})";
        // Scrolls back to the top item so a new filter does not open partway down the list.
        if (list.Count > 0) Results.ScrollIntoView(list[0]);
        // Leaves the idle or scanning count line alone when there are no findings.
        if (_all.Count > 0)
            CountLine.Text = $"{_all.Count} findings • {_score}/100 [{ScanEngine.Verdict(_score)}] • view: {label}";
    }

    /// <summary>
    /// Resets the visible state and findings but not _snap or _score.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _all.Clear();
        Results.ItemsSource = null;
        RiskNumber.Text = "—";
        RiskNumber.Foreground = Th("RiskNormal");
        RiskBar.Value = 0;
        VerdictText.Text = "IDLE";
        VerdictText.Foreground = Th("VerdictCleanInk");
        VerdictBadge.Background = Th("VerdictCleanBg");
        CountLine.Text = "0 findings";
        StageLabel.Text = "Idle — hit START SCAN.";
        PctLabel.Text = "0%";
        ScanBar.Value = 0;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Export needs both findings and a snapshot from a finished scan.
            if (_all.Count == 0 || _snap == null)
            {
                MessageBox.Show(this, "Nothing to export yet — run a scan first.", "SiegeChecker.world",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The timestamp to the second in the file name keeps exports made in different seconds
            // from overwriting each other.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                $"SiegeChecker_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(path, ScanEngine.BuildReport(_snap, _all, _score));
            StatusText.Text = "SiegeChecker.world • exported → " + path;
            MessageBox.Show(this, "Report saved to:\n" + path, "SiegeChecker.world",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Export failed:\n" + ex.Message, "SiegeChecker.world",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
