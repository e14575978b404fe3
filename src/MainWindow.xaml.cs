/*
 * Runs a three-page installer window (welcome, installing, done) that is its own data context and
 * raises change notifications for its bound properties. A code check resolves the user's access
 * code into a tenant and copies its values into a shared options object. Starting hands those
 * options to the engine, whose progress reports drive the step list and the connection banner.
 * When the engine finishes or throws, the done page is built from the result and from state the
 * engine exposes. A busy flag keeps the code check and the run from overlapping, while an update
 * check runs alongside.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

namespace AlleLor.Installer;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The three pages; SetPage makes exactly one of them visible.
    /// </summary>
    private enum Pg { Welcome, Installing, Done }

    /// <summary>
    /// Kept for the window's lifetime because BuildDone and the cockpit button read McpOk and
    /// CockpitExe from it after the run has ended.
    /// </summary>
    private readonly InstallEngine _engine = new();
    /// <summary>
    /// Filled in by the code check and the DryRun snapshot, then passed whole to the engine;
    /// BuildWelcome and BuildDone read it as well.
    /// </summary>
    private readonly InstallOptions _opts = new();
    /// <summary>
    /// Set while a code check or a run is in progress; both handlers return at once if it is
    /// already set, so they never overlap.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays null until the update check reports a newer version; OpenUrl ignores null or blank
    /// input, so the update button does nothing before then.
    /// </summary>
    private string? _updateUrl;

    /// <summary>
    /// Progress reports address these entries by position, so reports with an index outside the
    /// list are dropped.
    /// </summary>
    public ObservableCollection<StepVM> Steps { get; } = new();
    public ObservableCollection<LinkVM> Links { get; } = new();
    public ObservableCollection<string> WelcomePoints { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        // Bindings resolve against the window itself, so the public properties below are what the
        // view binds to.
        DataContext = this;

        InitSteps();
        BuildWelcome();
        SetPage(Pg.Welcome);
        // Not awaited, so the constructor returns while the check continues and the banner only
        // appears once a newer version is reported.
        CheckUpdateAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Called by each notifying setter; properties with plain setters (WelcomeSub, DoneHead,
    /// DoneSub) depend on explicit calls after assignment.
    /// </summary>
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Parses a "#RRGGBB" string into a new brush on each call; an unparsable string makes the
    /// converter throw.
    /// </summary>
    private static SolidColorBrush Hex(string h)
        => new((Color)ColorConverter.ConvertFromString(h));

    // ---------------- Seiten ----------------
    private Visibility _welcomeVis, _installingVis = Visibility.Collapsed, _doneVis = Visibility.Collapsed;
    public Visibility WelcomeVisibility { get => _welcomeVis; set { _welcomeVis = value; OnChanged(nameof(WelcomeVisibility)); } }
    public Visibility InstallingVisibility { get => _installingVis; set { _installingVis = value; OnChanged(nameof(InstallingVisibility)); } }
    public Visibility DoneVisibility { get => _doneVis; set { _doneVis = value; OnChanged(nameof(DoneVisibility)); } }

    /// <summary>
    /// Assigns all three flags on every call, so a switch never leaves two pages visible.
    /// </summary>
    private void SetPage(Pg p)
    {
        WelcomeVisibility = p == Pg.Welcome ? Visibility.Visible : Visibility.Collapsed;
        InstallingVisibility = p == Pg.Installing ? Visibility.Visible : Visibility.Collapsed;
        DoneVisibility = p == Pg.Done ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------- Willkommen ----------------
    public string VersionLabel => "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.1.0");
    private string _welcomeHead = "";
    public string WelcomeHead { get => _welcomeHead; private set { _welcomeHead = value; OnChanged(nameof(WelcomeHead)); } }
    /// <summary>
    /// Its setter raises nothing; BuildWelcome announces it by hand after assigning.
    /// </summary>
    public string WelcomeSub { get; private set; } = "";
    // ---- TENANT: read-only resolved display / status ----
    private string _tenantBrand = ""; public string TenantBrand { get => _tenantBrand; private set { _tenantBrand = value; OnChanged(nameof(TenantBrand)); } }
    private string _resolveMessage = ""; public string ResolveMessage { get => _resolveMessage; private set { _resolveMessage = value; OnChanged(nameof(ResolveMessage)); } }
    /// <summary>
    /// Cleared during a code check so the entry stays locked while the resolver runs.
    /// </summary>
    private bool _codeEntryEnabled = true; public bool CodeEntryEnabled { get => _codeEntryEnabled; private set { _codeEntryEnabled = value; OnChanged(nameof(CodeEntryEnabled)); } }
    /// <summary>
    /// Set true only after a successful resolve and cleared at the start of each new check, so a
    /// failed retry withdraws an earlier success.
    /// </summary>
    private bool _canStart; public bool CanStart { get => _canStart; private set { _canStart = value; OnChanged(nameof(CanStart)); } }
    private bool _dryRun;
    /// <summary>
    /// Copied into the options when Start is clicked, so toggling it mid-run does not affect that
    /// run.
    /// </summary>
    public bool DryRun { get => _dryRun; set { _dryRun = value; OnChanged(nameof(DryRun)); } }

    private void BuildWelcome()
    {
        // Uses a generic heading while no tenant is stored; after a successful check the method
        // runs again so the heading names the tenant.
        WelcomeHead = string.IsNullOrWhiteSpace(_opts.Tenant) ? "Ihr Cockpit einrichten" : $"Ihr Cockpit fuer {_opts.Tenant} einrichten";
        WelcomeSub = "Diese Einrichtung verbindet Ihre Claude-Desktop-Installation sicher mit Ihrem eigenen Datenraum, sperrt das Cockpit auf Ihren Mandanten und meldet den Stand an HORIZONT zurueck. Sie laeuft auf Ihrer Maschine, ist wiederholbar und legt vor jeder Aenderung ein Backup an.";
        // Cleared first because this method runs again after each successful check, which would
        // otherwise duplicate the points.
        WelcomePoints.Clear();
        WelcomePoints.Add("Prueft live, ob Ihr Datenraum antwortet (der Hahn ist online).");
        WelcomePoints.Add("Bindet Claude Desktop als sichere Quelle an Ihren Tenant.");
        WelcomePoints.Add("Sperrt das Cockpit auf Ihren Mandanten und bindet den Verwaltungs-Kanal ein.");
        WelcomePoints.Add("Startet Ihr Cockpit als Kontroll-Oberflaeche.");
        OnChanged(nameof(WelcomeSub));
    }

    // ---------------- Fortschritt ----------------
    private Brush _hahnBrush = Hex("#8A8C9A");
    private string _hahnGlyph = "…", _hahnTitle = "Verbindung wird geprueft …",
                   _hahnSub = "Pruefe Ihren Datenraum auf datenraum-host.example …";
    public Brush HahnBrush { get => _hahnBrush; set { _hahnBrush = value; OnChanged(nameof(HahnBrush)); } }
    public string HahnGlyph { get => _hahnGlyph; set { _hahnGlyph = value; OnChanged(nameof(HahnGlyph)); } }
    public string HahnTitle { get => _hahnTitle; set { _hahnTitle = value; OnChanged(nameof(HahnTitle)); } }
    public string HahnSub { get => _hahnSub; set { _hahnSub = value; OnChanged(nameof(HahnSub)); } }

    /// <summary>
    /// Maps the first step's status onto the connection banner: Ok shows success, Warn and Block
    /// share one warning, and every other status falls back to the checking state.
    /// </summary>
    private void UpdateHahn(StepStatus s)
    {
        switch (s)
        {
            case StepStatus.Ok:
                HahnBrush = Hex("#3E5F3A"); HahnGlyph = "✓"; HahnTitle = "Der Hahn ist online";
                HahnSub = "Ihr Datenraum (PostgreSQL + Apache AGE) antwortet — die Verbindung steht."; break;
            case StepStatus.Warn:
            case StepStatus.Block:
                HahnBrush = Hex("#B0792A"); HahnGlyph = "!"; HahnTitle = "Tenant aktuell nicht erreichbar";
                HahnSub = "Demo-Betrieb moeglich. Bitte melden, wir pruefen Ihren Datenraum."; break;
            default:
                HahnBrush = Hex("#8A8C9A"); HahnGlyph = "…"; HahnTitle = "Verbindung wird geprueft …";
                HahnSub = "Pruefe Ihren Datenraum auf datenraum-host.example …"; break;
        }
    }

    // ---------------- Fertig ----------------
    public string DoneHead { get; private set; } = "";
    public string DoneSub { get; private set; } = "";
    private string _doneGlyph = "✓";
    private Brush _doneBrush = Hex("#3E5F3A");
    public string DoneGlyph { get => _doneGlyph; set { _doneGlyph = value; OnChanged(nameof(DoneGlyph)); } }
    public Brush DoneBrush { get => _doneBrush; set { _doneBrush = value; OnChanged(nameof(DoneBrush)); } }
    private Visibility _cockpitBtnVis = Visibility.Collapsed;
    public Visibility CockpitButtonVisibility { get => _cockpitBtnVis; set { _cockpitBtnVis = value; OnChanged(nameof(CockpitButtonVisibility)); } }

    /// <summary>
    /// allOk decides only the glyph and colour, while the subtitle depends on the engine's McpOk. A
    /// run can therefore end with warnings yet report a working connection, or the reverse.
    /// </summary>
    private void BuildDone(bool allOk)
    {
        DoneHead = _opts.DryRun ? "Probelauf abgeschlossen" : "Einrichtung abgeschlossen";
        DoneGlyph = allOk ? "✓" : "!";
        DoneBrush = allOk ? Hex("#3E5F3A") : Hex("#B0792A");
        DoneSub = _engine.McpOk
            ? $"Ihr Cockpit ist auf {_opts.Tenant} gesperrt und mit Ihrem Datenraum verbunden."
            : "Eingerichtet. Ihr Datenraum war beim Test nicht erreichbar — bitte einmal melden.";
        // Cleared so that repeated runs do not stack duplicate links.
        Links.Clear();
        Links.Add(new LinkVM { Label = "Webseite", Url = _opts.WebsiteUrl });
        Links.Add(new LinkVM { Label = "Betriebs-Dashboard", Url = _opts.DashboardUrl });
        Links.Add(new LinkVM { Label = "Verwaltung / Kontakt", Url = _opts.VerwaltungUrl });
        // Cockpit-Button nur bei realem Lauf (im Probelauf nichts gestartet).
        CockpitButtonVisibility = _engine.CockpitExe != null && !_opts.DryRun ? Visibility.Visible : Visibility.Collapsed;
        // DoneHead and DoneSub have plain setters, so their changes are announced here.
        OnChanged(nameof(DoneHead)); OnChanged(nameof(DoneSub));
    }

    // ---------------- Update-Banner ----------------
    private Visibility _updateVis = Visibility.Collapsed;
    private string _updateText = "";
    public Visibility UpdateVisibility { get => _updateVis; set { _updateVis = value; OnChanged(nameof(UpdateVisibility)); } }
    public string UpdateText { get => _updateText; set { _updateText = value; OnChanged(nameof(UpdateText)); } }

    private async Task CheckUpdateAsync()
    {
        // The version string is built exactly as in VersionLabel, including the fallback, so the
        // updater gets the same value the label shows.
        UpdateInfo? info = await Updater.CheckAsync(Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.1.0");
        // A null result or Available false leaves the banner hidden.
        if (info != null && info.Available)
        {
            _updateUrl = info.Url;
            UpdateText = $"Neue Version {info.LatestVersion} verfuegbar.";
            UpdateVisibility = Visibility.Visible;
        }
    }

    // ---------------- Schritte ----------------
    private void InitSteps()
    {
        // Clearing first makes the method repeatable without duplicating the four steps.
        Steps.Clear();
        Steps.Add(new StepVM("Verbindung zu Ihrem Tenant", "Prueft, ob Ihr Datenraum (der Hahn) antwortet."));
        Steps.Add(new StepVM("Claude Desktop verbinden", "Traegt Ihren Tenant als sichere MCP-Quelle ein."));
        Steps.Add(new StepVM("Cockpit auf Ihren Mandanten sperren", "Nur Ihre eigenen Daten sichtbar, plus Verwaltungs-Kanal."));
        Steps.Add(new StepVM("Cockpit starten", "Ihre Kontroll-Oberflaeche."));
    }

    // ---------------- Tenant check / validation ----------------
    private async void CheckCode_Click(object sender, RoutedEventArgs e) => await RunCheckCodeUi();

    private async Task RunCheckCodeUi()
    {
        // Shares the busy flag with Start_Click, so a check cannot begin during a run.
        if (_busy) return;
        _busy = true; CodeEntryEnabled = false;
        ResolveMessage = "Zugang wird geprueft …";
        // The old brand and start permission are cleared before resolving, so nothing stale
        // survives a failed lookup.
        TenantBrand = ""; CanStart = false;
        var res = await TenantResolver.ResolveAsync(CodeBox.Text);
        // Only a Ready outcome with a tenant writes the options; any other outcome leaves earlier
        // stored values in place but CanStart false.
        if (res.Outcome == ResolveOutcome.Ready && res.Tenant != null)
        {
            var t = res.Tenant;
            _opts.Tenant = t.Brand;
            _opts.TenantId = t.TenantId;
            _opts.Scope = t.AccessCode;
            _opts.McpUrl = t.McpEndpoint;
            _opts.ServerKey = $"tenant-{t.TenantId}";
            // Cockpit-Datenansicht = Authority des Tenant-MCP-Endpunkts
            _opts.DashboardUrl = new Uri(t.McpEndpoint).GetLeftPart(UriPartial.Authority) + "/";
            // Rebuilding the welcome text puts the resolved brand into the heading.
            TenantBrand = t.Brand; CanStart = true; BuildWelcome();
        }
        else
        {
            // On any non-ready outcome only the brand is shown, and only if the resolver returned
            // a tenant.
            TenantBrand = res.Tenant?.Brand ?? "";   // der zugeordnete Tenant, sofern bekannt
        }
        ResolveMessage = res.Message;
        // Entry and the busy flag are restored after the message is set, on both outcomes.
        CodeEntryEnabled = true; _busy = false;
    }

    /// <summary>
    /// Checks the executable's folder and then up to eight parent folders (nine levels at most),
    /// looking for the name directly and inside an "installer" subfolder. It returns the first
    /// existing path, or null.
    /// </summary>
    private static string? FindFile(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 9 && dir != null; dir = dir.Parent, i++)
        {
            var p = Path.Combine(dir.FullName, name);
            if (File.Exists(p)) return p;
            var p2 = Path.Combine(dir.FullName, "installer", name);
            if (File.Exists(p2)) return p2;
        }
        return null;
    }
    // ---------------- Start ----------------
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        // A snapshot taken here is what the engine sees for the whole run.
        _opts.DryRun = DryRun;
        // Every step is reset so that a second run starts from a clean list.
        foreach (var s in Steps) { s.Status = StepStatus.Pending; s.Detail = ""; }
        UpdateHahn(StepStatus.Pending);

        SetPage(Pg.Installing);
        // Created on the UI thread, so Progress posts each report back to that thread and the
        // handler can touch bound objects directly.
        var prog = new Progress<StepUpdate>(u =>
        {
            if (u.Index >= 0 && u.Index < Steps.Count)
            {
                Steps[u.Index].Status = u.Status;
                // An empty detail keeps the previous text, so a status-only report does not erase
                // a message.
                if (!string.IsNullOrEmpty(u.Detail)) Steps[u.Index].Detail = u.Detail;
            }
            // Step 0 drives the banner; Running reports are skipped so it keeps the checking text
            // until a final status arrives.
            if (u.Index == 0 && u.Status != StepStatus.Running) UpdateHahn(u.Status);
        });

        bool allOk = false;
        // The default token means the run cannot be cancelled from here.
        try { allOk = await _engine.RunAsync(_opts, prog, default); }
        catch (Exception ex)
        {
            allOk = false;
            // An exception is shown on the last step as Block with its message, whichever step was
            // actually running.
            if (Steps.Count > 0)
            {
                var idx = Steps.Count - 1;
                Steps[idx].Status = StepStatus.Block;
                Steps[idx].Detail = ex.Message;
            }
        }
        // The done page is built even after an exception, from the engine's state at that point.
        BuildDone(allOk);
        SetPage(Pg.Done);
        _busy = false;
    }

    private void Update_Click(object sender, RoutedEventArgs e) => OpenUrl(_updateUrl);

    private void OpenCockpit_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if the engine has no cockpit executable.
        if (_engine.CockpitExe != null) OpenPath(_engine.CockpitExe);
    }

    private void Finish_Click(object sender, RoutedEventArgs e) => Close();

    private void Link_Navigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the target through the shell; setting Handled stops the hyperlink's own
        // navigation.
        OpenUrl(e.Uri?.AbsoluteUri);
        e.Handled = true;
    }

    /// <summary>
    /// Shell execution lets the system's default handler open the URL; blank input is ignored and
    /// any start failure is swallowed, so a bad link has no visible effect.
    /// </summary>
    private static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Same handling as OpenUrl, applied to a file path.
    /// </summary>
    private static void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }
}
