/*
 * The model MainWindow reads and calls. It holds the Core objects the App creates and hands in,
 * and the state of one window: the connection, the section and review type, the chosen files and
 * destination, the latest run, the notice and the activity feed. Every flag is computed from that
 * state; every action changes it or calls Core. A change raises PropertyChanged for every value
 * at once, and Pipeline's events are brought onto the window's dispatcher as they come.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DalviTo.Core;

namespace DalviTo.App;

/// <summary>
/// Must be built on the window's thread. The dispatcher captured below is the one that Pipeline
/// updates and AddActivity post their changes to.
/// </summary>
public sealed class AppModel : INotifyPropertyChanged
{
    /// <summary>How many of the newest activities the feed shows.</summary>
    const int FeedLength = 5;

    /// <summary>
    /// These are the shared WPF brushes, which are frozen. One instance of each can therefore serve
    /// every binding and thread.
    /// </summary>
    static readonly Brush Good = Brushes.SeaGreen, Bad = Brushes.IndianRed, Waiting = Brushes.Goldenrod,
        Quiet = Brushes.Gray, Plain = Brushes.Transparent, Text = Brushes.Gainsboro;

    readonly CognitoAuth _auth;
    readonly BackendApi _api;
    readonly Pipeline _pipeline;
    readonly EncryptedTemporaryFiles _vault;
    readonly Settings _settings;
    /// <summary>
    /// Captured once, from the thread that runs the constructor. App builds the model in OnStartup,
    /// so this is the UI dispatcher.
    /// </summary>
    readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// The connection alone does not make SignedIn. The saved-token flag below must also be true.
    /// </summary>
    Connection _connection = Connection.SignedOut;
    /// <summary>
    /// A cached copy of _auth.HasSavedTokens. It is refreshed only when Changed is called with no
    /// name, so a single-property raise never touches the store.
    /// </summary>
    bool _tokensSaved;
    Membership? _membership;
    AppSection _section;
    string _matterName = "";
    string? _destination;
    bool _showsAccount;
    bool _setupFailed;
    bool _checking;
    /// <summary>
    /// Kept so that StopAsync can cancel the sign-in and then wait for it to settle.
    /// </summary>
    Task? _signIn;
    bool _signingIn;
    string _notice = "";
    bool _noticeIsError;

    // The latest run: what it is, where it saves, its newest event and how it ended.
    Task? _running;
    /// <summary>
    /// Non-null exactly while a run is in flight: RunWorking, and so Busy and CanStop, read it.
    /// RunAsync's finally disposes it and sets it back to null.
    /// </summary>
    CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Separate from RunWorking. The run view stays up after the run ends, until Acknowledge or
    /// StartNew clears it.
    /// </summary>
    bool _runShowing;
    bool _runIsBuild;
    string? _runTarget;
    string? _runSession;
    /// <summary>
    /// The newest update by Sequence. It goes back to Idle whenever ClearRun starts over.
    /// </summary>
    ProcessEvent _event = ProcessEvent.Idle;
    RunResult? _result;
    Exception? _failure;

    public AppModel(CognitoAuth auth, BackendApi api, Pipeline pipeline, EncryptedTemporaryFiles vault, Settings settings)
    {
        _auth = auth;
        _api = api;
        _pipeline = pipeline;
        _vault = vault;
        _settings = settings;
        // A locked destination from the last session is restored. An unlocked one starts empty.
        if (settings.DestinationLocked) _destination = settings.DestinationPath;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Every bound value may follow from any change, so all of them are raised; whether tokens are
    /// saved is read from the store once for such a change, not once for each value that asks.
    /// </summary>
    void Changed(string name = "")
    {
        // An empty name tells WPF that every property changed. Only then is the token store read,
        // so RaiseDerived's named raise costs no store access.
        if (name.Length == 0) _tokensSaved = _auth.HasSavedTokens;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>The values that move with the clock alone: the elapsed time of a run.</summary>
    public void RaiseDerived() => Changed(nameof(Telemetry));

    // ── Start, setup, shutdown ────────────────────────────────────

    public async Task LaunchAsync()
    {
        // The vault's leftovers are cleaned before anything else. If that fails, the setup panel
        // shows and no connection check runs.
        try
        {
            _vault.LaunchCleanup();
            _setupFailed = false;
        }
        catch (Exception error)
        {
            _setupFailed = true;
            Fail(error);
            return;
        }
        // Raised once here so the window drops a previous setup failure before the slower
        // connection check begins.
        Changed();
        // The service is asked only when tokens exist. CheckConnectionAsync sets _connection
        // itself, to Connected, AwaitingActivation or Issue.
        if (_auth.HasSavedTokens) await CheckConnectionAsync();
        else _connection = Connection.SignedOut;
        Changed();
    }

    /// <summary>
    /// Fire and forget. LaunchAsync reports its own setup failure and the connection check catches
    /// its own errors.
    /// </summary>
    public void RetryStartup() => _ = LaunchAsync();

    public bool ShowSetup => _setupFailed;
    public bool ShowRetrySetup => _setupFailed;
    /// <summary>
    /// Retry is refused while a sign-in, check or run is busy, even though the panel stays visible.
    /// </summary>
    public bool CanRetrySetup => _setupFailed && !Busy;

    public async Task ShutdownAsync()
    {
        // Waits for any run or sign-in to settle but keeps the tokens, so the next launch can
        // check the connection without signing in.
        await StopAsync(forgetConnection: false);
        // A cleanup error is swallowed so that the settings are still saved.
        try { _vault.Cleanup(); }
        catch (Exception) { }
        _settings.Save();
    }

    // ── Account and connection ────────────────────────────────────

    public void SignIn() => _signIn = SignInAsync();

    async Task SignInAsync()
    {
        // Setting this first makes Busy and CanStop true while the browser is open, so Stop can
        // cancel the sign-in.
        _signingIn = true;
        Changed();
        AddActivity("Sign-in opened in the browser.");
        try
        {
            // Only a completed sign-in reaches the connection check. A canceled one only adds a
            // line to the feed, and any other error becomes the notice.
            await _auth.SignInAsync();
            AddActivity("Signed in.");
            await CheckConnectionAsync();
        }
        catch (OperationCanceledException error) { AddActivity(ClientErrors.SafeMessage(error)); }
        catch (Exception error) { Fail(error); }
        finally
        {
            // Cleared in finally, so Busy drops on success, cancellation and failure alike.
            _signingIn = false;
            Changed();
        }
    }

    public bool CanSignIn => !SignedIn && !Busy;
    public bool CanSignOut => SignedIn;
    /// <summary>
    /// Stop serves both a run and a pending sign-in; StopAsync cancels both.
    /// </summary>
    public bool CanStop => RunWorking || _signingIn;

    /// <summary>
    /// Stops the run or sign-in in progress and waits for it; with forgetConnection it also signs
    /// out, where a revocation still pending is a notice, not a failure.
    /// </summary>
    public async Task StopAsync(bool forgetConnection)
    {
        // Both are canceled before either is awaited. Awaiting first could wait on a run or
        // browser sign-in that never ends.
        _runCancellation?.Cancel();
        _auth.CancelSignIn();
        // Each task reports its own errors, so awaiting here only waits for it to finish. Either
        // one may be null if it never started.
        foreach (var task in new[] { _running, _signIn })
        {
            try { if (task is not null) await task; }
            catch (Exception) { }
        }
        // Shutdown stops here with the tokens kept. Only the explicit sign-out goes on to revoke
        // them.
        if (!forgetConnection) return;
        try
        {
            await _auth.SignOutAsync();
            AddActivity("Signed out.");
        }
        catch (Exception error) when (error.Is(ClientError.RevocationPending))
        {
            SetNotice(ClientErrors.SafeMessage(error), isError: false);
            AddActivity(ClientErrors.SafeMessage(error));
        }
        catch (Exception error) { Fail(error); }
        // The connection and membership are reset even when sign-out failed, so the window always
        // shows signed out afterwards.
        _connection = Connection.SignedOut;
        _membership = null;
        Changed();
    }

    public void RefreshConnection() => _ = CheckConnectionAsync();

    async Task CheckConnectionAsync()
    {
        // _checking makes Busy true, which disables sign-in, retry and the check itself while it
        // runs.
        _checking = true;
        _connection = Connection.Checking;
        Changed();
        try
        {
            // The entitlements themselves are not used here. Returning without an error is what
            // makes the connection Connected.
            await _api.EntitlementsAsync();
            _connection = Connection.Connected;
            AddActivity("Connection checked: ready.");
        }
        catch (Exception error) when (error.Is(ClientError.Pending) || error.Is(ClientError.Stub))
        {
            // Pending and Stub are not failures. They show a plain notice and the
            // awaiting-activation state rather than an error.
            _connection = Connection.AwaitingActivation;
            SetNotice(ClientErrors.SafeMessage(error), isError: false);
            AddActivity(ClientErrors.SafeMessage(error));
        }
        catch (Exception error)
        {
            _connection = Connection.Issue;
            Fail(error);
        }
        finally
        {
            // Read in finally so the membership line follows whatever the API learned, even when
            // the check failed.
            _membership = _api.Membership;
            _checking = false;
            Changed();
        }
    }

    public bool CanCheckConnection => SignedIn && !Busy;
    /// <summary>
    /// Both conditions are needed. A connection state with no tokens on disk, for example after
    /// they were deleted, still counts as signed out.
    /// </summary>
    public bool SignedIn => _connection != Connection.SignedOut && _tokensSaved;

    public string ConnectionLabel => _connection switch
    {
        Connection.Checking => "Checking…",
        Connection.Connected => "Connected",
        Connection.AwaitingActivation => "Awaiting activation",
        Connection.Issue => "Connection issue",
        _ => "Signed out"
    };

    public Brush ConnectionBrush => _connection switch
    {
        Connection.Checking => Waiting,
        Connection.Connected => Good,
        Connection.AwaitingActivation => Waiting,
        Connection.Issue => Bad,
        _ => Quiet
    };

    public string AccountConnectionGlyph => _connection switch
    {
        Connection.Checking => "◌",
        Connection.Connected => "●",
        Connection.AwaitingActivation => "◐",
        Connection.Issue => "⚠",
        _ => "○"
    };

    /// <summary>
    /// Parts that are null are dropped before joining. For example, no plan, 3 runs left and no
    /// period end gives "Membership · 3 runs left".
    /// </summary>
    public string MembershipLine => _membership switch
    {
        null => "",
        { Active: false } => "No paid membership.",
        var membership => string.Join(" · ", new[]
        {
            membership.Plan ?? "Membership",
            membership.RunsLeft is { } runs ? $"{runs} run{(runs == 1 ? "" : "s")} left" : null,
            membership.PeriodEnd is { } end
                ? (membership.Renews == true ? "renews " : "ends ") + end.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture)
                : null
        }.Where(part => part is not null))
    };

    /// <summary>
    /// True for an inactive membership too, whose line reads "No paid membership.".
    /// </summary>
    public bool HasMembershipLine => _membership is not null;
    public bool PaymentProblem => _membership?.PaymentProblem == true;
    public bool CanManageSubscription => _membership?.ManageUrl is not null;

    public void ManageSubscription()
    {
        // Does nothing when there is no membership or it carries no manage address.
        if (_membership?.ManageUrl is not { } url) return;
        // UseShellExecute opens the address with the system's default handler. The returned
        // Process is disposed straight away and not tracked.
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception error) { Fail(ClientErrors.Raise(ClientError.OpenBrowser, error)); }
    }

    public bool ShowsAccount
    {
        get => _showsAccount;
        set
        {
            _showsAccount = value;
            Changed();
        }
    }

    /// <summary>
    /// When signed out the button invites sign-in; otherwise it shows the connection state.
    /// </summary>
    public string AccountButtonLabel => _connection == Connection.SignedOut ? "Sign in" : ConnectionLabel;

    public string AccountHeadline => _connection switch
    {
        Connection.Checking => "Checking your account",
        Connection.Connected => "Your account is connected",
        Connection.AwaitingActivation => "Awaiting activation",
        Connection.Issue => "Your account could not be checked",
        _ => "You are signed out"
    };

    /// <summary>
    /// Issue repeats the current notice when there is one, which is usually the failure's safe
    /// message from the check.
    /// </summary>
    public string AccountBody => _connection switch
    {
        Connection.Checking => "Asking the service what your account may do.",
        Connection.Connected => "Reviews and database builds can run.",
        Connection.AwaitingActivation => ClientErrors.Description(ClientError.Pending),
        Connection.Issue => HasNotice ? Notice : "Check the connection, then try again.",
        _ => "Sign in through your browser to run reviews."
    };

    public bool ShowActivationNote => _connection == Connection.AwaitingActivation;
    public Brush AccountNoticeBrush => _noticeIsError ? Bad : Text;

    // ── Inputs ────────────────────────────────────────────────────

    public ObservableCollection<DiscoverySelection> Files { get; } = [];
    /// <summary>
    /// This follows the collection, but the window learns of a change only through Changed, which
    /// every edit in this class calls.
    /// </summary>
    public bool HasFiles => Files.Count > 0;
    public bool FilesEditable => !ShowingRun && !Busy;

    /// <summary>
    /// The file count plus RunTimings.Size of the summed sizes. The sizes are the ones read when
    /// each file was added.
    /// </summary>
    public string FileSummary => Files.Count == 0
        ? "No files"
        : $"{Files.Count} file{(Files.Count == 1 ? "" : "s")}, {RunTimings.Size(Files.Sum(file => file.Size))}";

    /// <summary>
    /// A folder adds the files under it; a path that does not exist is refused with a notice, and
    /// one already listed is not added again. True when every path was taken.
    /// </summary>
    public bool AddFiles(IEnumerable<string> paths)
    {
        // Nothing is added while a run is showing or anything is busy. The false result then means
        // nothing was taken.
        if (!FilesEditable) return false;
        var taken = true;
        foreach (var path in paths)
        {
            // A folder adds every file in every subfolder, one by one through Add, so each is
            // de-duplicated.
            if (Directory.Exists(path))
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) Add(file);
            else if (File.Exists(path)) Add(path);
            else
            {
                // The loop goes on after a missing path. Because the notice is replaced each time,
                // only the last missing path is shown.
                taken = false;
                SetNotice($"Not found: {path}", isError: true);
            }
        }
        // Raised once after the whole batch, not once per file.
        Changed();
        return taken;
    }

    void Add(string path)
    {
        // Normalized first so that relative and absolute spellings, compared without regard to
        // case, count as one file.
        var full = Path.GetFullPath(path);
        if (Files.Any(file => string.Equals(file.Path, full, StringComparison.OrdinalIgnoreCase))) return;
        // The length is read once here. A file that changes later keeps the size it had when
        // added.
        Files.Add(new DiscoverySelection(full, Path.GetFileName(full), Path.GetDirectoryName(full) ?? "", new FileInfo(full).Length));
    }

    public void RemoveFile(DiscoverySelection selection)
    {
        Files.Remove(selection);
        Changed();
    }

    public void ClearFiles()
    {
        Files.Clear();
        Changed();
    }

    public string MatterName
    {
        get => _matterName;
        set
        {
            _matterName = value;
            Changed();
        }
    }

    /// <summary>
    /// Whitespace is trimmed for display only: a matter of "  Smith  " gives the title "Smith —
    /// DalviTo".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(MatterName) ? "DalviTo" : $"{MatterName.Trim()} — DalviTo";
    public string ToolbarTitle => string.IsNullOrWhiteSpace(MatterName) ? "Untitled matter" : MatterName.Trim();
    /// <summary>
    /// Major.minor.build of the entry assembly, or empty when it has no version.
    /// </summary>
    public string Version { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";

    public PlaybookReviewType ReviewType
    {
        // The setting is stored as a wire string. A value matching no member gives the enum's
        // default value.
        get => Enum.GetValues<PlaybookReviewType>().FirstOrDefault(type => type.WireValue() == _settings.ReviewType);
        set
        {
            // Saved at once, so the choice outlives a crash as well as a normal exit.
            _settings.ReviewType = value.WireValue();
            _settings.Save();
            Changed();
        }
    }

    public bool IsPlaybookReview => ReviewType == PlaybookReviewType.Playbook;
    public bool IsInitialReview => ReviewType == PlaybookReviewType.InitialReview;
    public string ReviewTypeLabel => IsInitialReview ? "Initial review" : "Playbook review";
    /// <summary>
    /// A database build always runs with the playbook type, so the review type is hidden for
    /// builds.
    /// </summary>
    public bool ShowRunReviewType => ShowingRun && !_runIsBuild;

    public int Server
    {
        get => _settings.Server;
        set
        {
            _settings.Server = value;
            _settings.Save();
            Changed();
        }
    }

    public bool AsksBeforeBuilding
    {
        // The setting stores the opposite: true means the notice is skipped.
        get => !_settings.SkipBuildNotice;
        set
        {
            _settings.SkipBuildNotice = !value;
            _settings.Save();
            Changed();
        }
    }

    // ── Destination ───────────────────────────────────────────────

    public string? Destination => _destination;
    public bool HasDestination => _destination is not null;
    public string DestinationText => _destination ?? "";
    /// <summary>
    /// Both names are null while no destination is chosen, since the Path calls pass null through.
    /// </summary>
    public string? DestinationName => Path.GetFileName(_destination);
    public string? DestinationFolder => Path.GetDirectoryName(_destination);
    public string DestinationButtonLabel => HasDestination ? "Change…" : "Choose…";
    public string DestinationGlyph => DestinationLocked ? "🔒" : HasDestination ? "📄" : "📁";
    /// <summary>
    /// The lock needs a destination to keep and is frozen while files are not editable.
    /// </summary>
    public bool CanToggleLock => HasDestination && FilesEditable;

    public void SetDestination(string path)
    {
        // The path is persisted only while locked, but the settings are saved either way.
        _destination = path;
        if (DestinationLocked) _settings.DestinationPath = path;
        _settings.Save();
        Changed();
    }

    /// <summary>
    /// The typed box: quotes trimmed, variables expanded, ".pdf" added when missing; a folder that
    /// does not exist is refused with a notice and the old destination stays.
    /// </summary>
    public void UseDestination(string text)
    {
        // Surrounding spaces and then quotes are stripped before expansion. For example,
        // "C:\Cases\brief" in quotes becomes C:\Cases\brief.pdf if C:\Cases exists.
        var typed = Environment.ExpandEnvironmentVariables(text.Trim().Trim('"'));
        // Empty or blank text leaves the destination unchanged, with no notice.
        if (typed.Length == 0) return;
        string path;
        // GetFullPath throws on text that cannot be a path. That case becomes a notice instead of
        // an exception.
        try { path = Path.GetFullPath(typed); }
        catch (Exception)
        {
            SetNotice($"Not a path: {typed}", isError: true);
            return;
        }
        // The extension check ignores case, so "Brief.PDF" keeps its own extension.
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path += ".pdf";
        // Only the folder must exist. The file itself may be new and is not checked.
        if (!Directory.Exists(Path.GetDirectoryName(path)))
        {
            SetNotice($"Not found: {Path.GetDirectoryName(path)}", isError: true);
            return;
        }
        SetDestination(path);
    }

    /// <summary>A dropped folder gives "&lt;matter or playbook&gt;.pdf" in it, a dropped .pdf its own path.</summary>
    public void UseDroppedDestination(string[] paths)
    {
        // A locked destination ignores drops entirely. Only the first dropped item is used.
        if (DestinationLocked || paths.Length == 0) return;
        var dropped = paths[0];
        // For example, a matter named "A/B" dropped onto C:\Out gives C:\Out\AB.pdf, and an empty
        // matter gives playbook.pdf.
        if (Directory.Exists(dropped)) SetDestination(Path.Combine(dropped, FileNameOf(MatterName, "playbook") + ".pdf"));
        else if (dropped.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) SetDestination(dropped);
        else SetNotice("Drop a folder or a PDF to save the playbook there.", isError: true);
    }

    /// <summary>Kept for the next review, and saved with the destination, while locked.</summary>
    public bool DestinationLocked
    {
        // Stored in the settings, not in a field, so it survives restarts together with the path.
        get => _settings.DestinationLocked;
        set
        {
            _settings.DestinationLocked = value;
            // Locking records the current destination; unlocking forgets the saved one but keeps
            // it for this session.
            _settings.DestinationPath = value ? _destination : null;
            _settings.Save();
            Changed();
        }
    }

    public string DatabaseDestinationName => FileNameOf(MatterName, "evidence") + ".zip";

    /// <summary>
    /// The database goes next to the playbook destination, or into Documents when none is chosen.
    /// </summary>
    public string DatabaseDestination => Path.Combine(
        DestinationFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DatabaseDestinationName);

    /// <summary>
    /// After a run, this is the name it actually saved as. Before that, it is Pipeline.FreePath
    /// applied to the run's target.
    /// </summary>
    public string? RunDestinationName =>
        Path.GetFileName(_result?.SavedPath ?? (_runTarget is null ? null : Pipeline.FreePath(_runTarget)));

    static string FileNameOf(string matter, string fallback)
    {
        // Characters invalid in file names are dropped. If nothing is left, the fallback name is
        // used.
        var name = string.Concat(matter.Trim().Where(character => !Path.GetInvalidFileNameChars().Contains(character)));
        return name.Length == 0 ? fallback : name;
    }

    // ── Runs ──────────────────────────────────────────────────────

    public bool CanSubmit => CanBuild && HasDestination;
    /// <summary>
    /// Builds need no destination, since DatabaseDestination always has a folder.
    /// </summary>
    public bool CanBuild => SignedIn && _api.ProcessingAvailable && HasFiles && FilesEditable;

    /// <summary>
    /// A review of the files, unless CaseRoute says they need a database: then the notice is asked
    /// (when the reviewer wants it asked) and its answer decides between a build, a review of what
    /// is left without the media, and nothing.
    /// </summary>
    public void Submit()
    {
        // The same guard the window binds to, so a stale click or key cannot start a second run.
        if (!CanSubmit) return;
        var paths = Files.Select(file => file.Path).ToList();
        var route = CaseRoute.Decide(paths);
        // No notice means the files can be reviewed as they are, so the review starts at once.
        if (CaseRoute.NoticeFor(paths, route) is not { } notice)
        {
            StartRun(isBuild: false, paths, _destination!);
            return;
        }
        // A reviewer who chose not to be asked gets a build.
        var answer = new BuildNoticeAnswer(BuildNoticeChoice.Build);
        if (AsksBeforeBuilding) answer = Ask(notice);
        var outcome = notice.Resolve(answer);
        // The answer may turn the question off for later submits, through the saved setting.
        if (outcome.StopAsking) AsksBeforeBuilding = false;
        if (outcome.Activity is not null) AddActivity(outcome.Activity);
        // Continue is checked first, so a build wins over any removal the outcome might also
        // carry.
        if (outcome.Continue)
        {
            StartRun(isBuild: true, paths, DatabaseDestination);
            return;
        }
        // An empty removal list means neither a build nor a review, which is the Cancel case.
        if (outcome.Remove.Count == 0) return;
        // Copied to a list first, because Files is changed while the matches are walked.
        foreach (var file in Files.Where(file => outcome.Remove.Contains(file.Path)).ToList()) Files.Remove(file);
        Changed();
        // If the removal left no files, nothing runs.
        if (HasFiles) StartRun(isBuild: false, Files.Select(file => file.Path).ToList(), _destination!);
    }

    /// <summary>The build notice as a plain blocking question.</summary>
    static BuildNoticeAnswer Ask(CaseRoute.Notice notice)
    {
        // When a review of the rest is possible, the dialog offers three choices; otherwise only
        // build or cancel.
        var choices = notice.CanReview
            ? "Yes: build a database from everything.\nNo: remove these files and run a review on the documents.\nCancel: do neither."
            : "OK: build a database from everything.\nCancel: do not build.";
        var answer = MessageBox.Show(notice.Detail + "\n\n" + choices, notice.Title,
            notice.CanReview ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Any other result, including closing the box, is Cancel.
        return new BuildNoticeAnswer(answer switch
        {
            MessageBoxResult.Yes or MessageBoxResult.OK => BuildNoticeChoice.Build,
            MessageBoxResult.No => BuildNoticeChoice.RemoveMedia,
            _ => BuildNoticeChoice.Cancel
        });
    }

    public void SubmitEvidence()
    {
        // A direct build skips CaseRoute and its notice.
        if (!CanBuild) return;
        StartRun(isBuild: true, Files.Select(file => file.Path).ToList(), DatabaseDestination);
    }

    void StartRun(bool isBuild, IReadOnlyList<string> paths, string target)
    {
        _runIsBuild = isBuild;
        // The previous run's result, failure, session and events are wiped before the new one
        // starts, so none of them leak into it.
        ClearRun(target);
        _runShowing = true;
        // Created before the task starts, so RunWorking and Busy are already true during
        // RunAsync's synchronous start.
        _runCancellation = new CancellationTokenSource();
        AddActivity(isBuild ? $"Database build of {paths.Count} files started." : $"{ReviewTypeLabel} of {paths.Count} files started.");
        // The task is stored so StopAsync can await it.
        _running = RunAsync(isBuild, paths, target, _runCancellation.Token);
        Changed();
    }

    async Task RunAsync(bool isBuild, IReadOnlyList<string> paths, string target, CancellationToken cancellation)
    {
        try
        {
            // Builds always send the playbook type; reviews send the chosen type and server.
            _result = await _pipeline.RunAsync(paths, target,
                isBuild ? BackendConfiguration.DatabasePurpose : BackendConfiguration.PlaybookPurpose,
                isBuild ? PlaybookReviewType.Playbook : ReviewType, Server,
                update => _dispatcher.InvokeAsync(() =>
                {
                    // Updates arrive posted to the dispatcher and may come late. One is kept only
                    // while the run view is open and only if its Sequence is newer, so 7 arriving
                    // after 8 is dropped.
                    if (_runShowing && update.Sequence > _event.Sequence) _event = update;
                    Changed();
                }), cancellation);
            AddActivity($"{_result.DeliveredLine} Saved as {Path.GetFileName(_result.SavedPath)}.");
        }
        catch (Exception error)
        {
            // Kept for the completed view. A cancellation only adds to the feed, while any other
            // error also raises the notice.
            _failure = error;
            if (error is OperationCanceledException) AddActivity(ClientErrors.SafeMessage(error));
            else Fail(error);
        }
        finally
        {
            // Read in finally so that a failed run keeps its session for CancelRemoteSession.
            _runSession = _pipeline.SessionId;
            // Nulling the token source is what ends RunWorking, so Stop hides and the completed
            // view can show.
            _runCancellation?.Dispose();
            _runCancellation = null;
            Changed();
        }
    }

    public bool Busy => _signingIn || _checking || RunWorking;
    public bool RunWorking => _runCancellation is not null;
    public bool ShowingRun => _runShowing;
    /// <summary>
    /// The completed view needs the run ended with either a result or a failure recorded.
    /// </summary>
    public bool ShowCompleted => _runShowing && !RunWorking && (_result is not null || _failure is not null);

    public string PhaseLabel => _event.Stage switch
    {
        ProcessStage.Preparing => "Reading the files",
        ProcessStage.Uploading => "Uploading",
        ProcessStage.Processing => "Reviewing",
        ProcessStage.Building => "Building the database",
        ProcessStage.Delivering => "Receiving the result",
        ProcessStage.Complete => "Complete",
        _ => RunWorking ? "Starting" : "Ready"
    };

    public string RunStage => _event.Stage switch
    {
        ProcessStage.Preparing => "Step 1 of 4",
        ProcessStage.Uploading => "Step 2 of 4",
        ProcessStage.Processing or ProcessStage.Building => "Step 3 of 4",
        ProcessStage.Delivering => "Step 4 of 4",
        ProcessStage.Complete => "Done",
        _ => ""
    };

    /// <summary>
    /// A failure's safe message wins, then the delivered line, then the latest progress message.
    /// </summary>
    public string RunMessage => _failure is not null ? ClientErrors.SafeMessage(_failure) : _result?.DeliveredLine ?? _event.Message;
    public string StatusMessage => _event.Message;

    public string Telemetry
    {
        get
        {
            var telemetry = _event.Telemetry;
            // Idle means no update has arrived yet, so nothing is shown.
            if (_event == ProcessEvent.Idle) return "";
            var parts = new List<string> { $"{telemetry.UploadedFiles} of {telemetry.TotalFiles} files uploaded" };
            if (telemetry.PipelineOrdinal is { } task) parts.Add($"task {task}");
            if (telemetry.PromptOrdinal is { } prompt && telemetry.PromptCount is { } count) parts.Add($"prompt {prompt} of {count}");
            // Elapsed time shows only while running, with hours unpadded. For example: "3 of 5
            // files uploaded · task 2 · prompt 4 of 10 · 0:12:05".
            if (RunWorking && _event.RunStartedAt is { } started)
                parts.Add((DateTimeOffset.UtcNow - started).ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Stopped is set only by a cancellation; any other failure reads as not finished.
    /// </summary>
    bool Stopped => _failure is OperationCanceledException;

    /// <summary>
    /// No failure counts as saved. The title follows whether the run was a build.
    /// </summary>
    public string CompletedTitle => _failure is null
        ? _runIsBuild ? "Database saved" : "Review saved"
        : Stopped ? "Stopped" : "The run did not finish";

    public string CompletedBody => _result is not null
        ? _result.DeliveredLine + " " + _result.Timings.Summary
        : _failure is not null ? ClientErrors.SafeMessage(_failure) : "";

    public string EvidenceCompletedBody => CompletedBody;
    public string CompletedGlyph => _failure is null ? "✓" : "✕";
    public Brush CompletedBrush => _failure is null ? Good : Bad;

    /// <summary>
    /// The review headline changes only for a review run. A build run leaves it at "Run a review".
    /// </summary>
    public string Headline => ShowingRun && !_runIsBuild
        ? ShowCompleted ? CompletedTitle : $"{ReviewTypeLabel} in progress"
        : "Run a review";

    public string EvidenceHeadline => ShowingRun && _runIsBuild
        ? ShowCompleted ? CompletedTitle : "Building the evidence database"
        : "Build an evidence database";

    public string SubmitLabel => IsInitialReview ? "Run initial review" : "Run playbook review";
    public string ActionLabel => IsEvidenceSection ? "Build database" : SubmitLabel;
    public bool ShowGenerate => !ShowingRun;
    public string StopLabel => _runIsBuild ? "Stop build" : "Stop review";
    public bool ShowStop => RunWorking;

    /// <summary>The reviewer has read the finished run: the run view closes and the files stay.</summary>
    public void Acknowledge()
    {
        // Only the view closes; the files, result and session stay until StartNew or the next run.
        _runShowing = false;
        Changed();
    }

    public bool CanAcknowledge => ShowCompleted;
    public bool ShowConfirm => ShowCompleted;

    public void RevealResult()
    {
        if (_result is null) return;
        // Explorer opens the folder with the saved file selected. A failure to launch it is
        // reported as a storage error.
        try { Process.Start("explorer.exe", $"/select,\"{_result.SavedPath}\"")?.Dispose(); }
        catch (Exception error) { Fail(ClientErrors.Raise(ClientError.Storage, error)); }
    }

    /// <summary>
    /// Checked against the disk, so a file moved or deleted after the run hides the reveal button.
    /// </summary>
    public bool CanReveal => _result is not null && File.Exists(_result.SavedPath);
    public bool ShowBarReveal => ShowCompleted && CanReveal;

    public void NewPlaybook() => StartNew(AppSection.Review);
    public void NewBuild() => StartNew(AppSection.Evidence);

    void StartNew(AppSection section)
    {
        // Order matters. The run is hidden and cleared before the Section setter raises Changed,
        // so one raise refreshes everything.
        Files.Clear();
        _runShowing = false;
        ClearRun(target: null);
        // A locked destination carries over to the next review.
        if (!DestinationLocked) _destination = null;
        Section = section;
    }

    /// <summary>Forgets the latest run's outcome, session and events; the next one saves to target.</summary>
    void ClearRun(string? target)
    {
        // The target is kept only for naming RunDestinationName before the pipeline reports where
        // it saved.
        _runTarget = target;
        _runSession = null;
        _result = null;
        _failure = null;
        _event = ProcessEvent.Idle;
    }

    public bool CanStartNew => ShowCompleted;
    public bool ShowBarNewReview => ShowCompleted;

    public void CancelRemoteSession() => _ = CancelRemoteAsync();

    async Task CancelRemoteAsync()
    {
        // Only a session left behind by the latest run can be canceled.
        if (_runSession is not { } session) return;
        // Reuses the checking flag, so Busy blocks other actions while the delete runs.
        _checking = true;
        Changed();
        try
        {
            await _api.DeleteAsync(session);
            // Cleared only on success, so a failed delete can be retried.
            _runSession = null;
            AddActivity("The remote session was canceled and cleaned up.");
        }
        catch (Exception error) { Fail(error); }
        finally
        {
            _checking = false;
            Changed();
        }
    }

    /// <summary>
    /// Offered only after a failed or stopped run that left a session, and only when nothing else
    /// is busy.
    /// </summary>
    public bool CanCancelRemote => ShowCompleted && _failure is not null && _runSession is not null && !Busy;

    public string ReadinessHint => Hint(needsDestination: true);
    public string BuildReadinessHint => Hint(needsDestination: false);

    /// <summary>
    /// The checks run in order and the first unmet one wins. A signed-out reviewer with no files
    /// sees only "Sign in to start.".
    /// </summary>
    string Hint(bool needsDestination) =>
        !SignedIn ? "Sign in to start."
        : _connection == Connection.AwaitingActivation || !_api.ProcessingAvailable ? "Waiting for the service to activate your account."
        : !HasFiles ? "Add discovery files."
        : needsDestination && !HasDestination ? "Choose where to save the playbook."
        : "";

    // ── Notices, sections, activity ───────────────────────────────

    public string Notice => _notice;
    public bool HasNotice => _notice.Length > 0;
    public string NoticeGlyph => _noticeIsError ? "⚠" : "ℹ";
    /// <summary>
    /// With no notice the bar's background is transparent; an error is red and a plain notice gray.
    /// </summary>
    public Brush NoticeBrush => HasNotice ? _noticeIsError ? Bad : Quiet : Plain;
    public Brush NoticeTextBrush => _noticeIsError ? Brushes.White : Text;

    public void DismissNotice() => SetNotice("", isError: false);

    /// <summary>
    /// One notice at a time: each call replaces the previous text and kind.
    /// </summary>
    void SetNotice(string text, bool isError)
    {
        _notice = text;
        _noticeIsError = isError;
        Changed();
    }

    /// <summary>A failure reaches the reviewer as its safe message, in the notice and in the feed.</summary>
    void Fail(Exception error)
    {
        // The safe message, not the raw exception text, goes to both places.
        SetNotice(ClientErrors.SafeMessage(error), isError: true);
        AddActivity(ClientErrors.SafeMessage(error));
    }

    public AppSection Section
    {
        get => _section;
        set
        {
            // The flags that depend on the section are refreshed by the full Changed raise.
            _section = value;
            Changed();
        }
    }

    public bool IsReviewSection => _section == AppSection.Review;
    public bool IsEvidenceSection => _section == AppSection.Evidence;
    public bool IsActivitySection => _section == AppSection.Activity;

    public ObservableCollection<Activity> Activities { get; } = [];
    public ObservableCollection<Activity> ActivityFeed { get; } = [];
    public bool HasActivity => Activities.Count > 0;

    /// <summary>Adds a line to the feed; callable from any thread, as BackendApi's log is.</summary>
    public void AddActivity(string what) => _dispatcher.InvokeAsync(() =>
    {
        // Posted, not run inline, so a caller on any thread returns at once and the collections
        // are touched only on the window's thread.
        var activity = new Activity(DateTimeOffset.Now, what);
        // Newest first in both lists. The full list keeps everything, with no limit.
        Activities.Insert(0, activity);
        ActivityFeed.Insert(0, activity);
        // Only the one entry past the limit is removed. Each insert adds just one, so the sixth
        // insert drops index 5 and the feed stays at five.
        if (ActivityFeed.Count > FeedLength) ActivityFeed.RemoveAt(FeedLength);
        Changed();
    });
}
