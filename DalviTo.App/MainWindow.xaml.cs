/*
 * Connects one AppModel to the WPF view and keeps every decision in the model. A private facade
 * passes the model's values and change events through to the bindings, and the window adds
 * commands whose enabled checks read model flags and are refreshed after every model change. A
 * one-second timer re-raises derived values while the model is busy. Files and destinations come
 * in by dialog, typed path or drop, and each route hands raw paths to the model to accept or
 * refuse. Closing is held back: the first close request is cancelled, the model shuts down, and a
 * second close is then let through.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DalviTo.Core;
using Microsoft.Win32;

namespace DalviTo.App;

/// <summary>
///   The desktop window. Everything bound here reads through the model; this file stays
///   presentation — it raises events, clocks, and animates, and never asserts outcomes.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The single model instance; every flag, predicate and action below reads or calls this same
    /// object, so the window keeps no state of its own beyond the two close flags.
    /// </summary>
    private readonly AppModel _model;

    // Set once shutdown has finished, so the next close goes through; see OnClosing.
    private bool _closed;

    // Keeps a second close request from starting another shutdown.
    private bool _closing;

    /// <summary>
    ///   The whole bindable surface. Properties read straight through, so the window always
    ///   shows the model's own truth on its next render — no copies, no lag.
    /// </summary>
    private sealed class Facade : INotifyPropertyChanged
    {
        /// <summary>
        /// Same model the window holds; the facade adds nothing, so any value shown is the model's
        /// current one.
        /// </summary>
        private readonly AppModel _model;
        /// <summary>
        /// Held only so the command properties can hand back the window's commands; the facade
        /// never touches the window's elements.
        /// </summary>
        private readonly MainWindow _window;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Built after all the window's commands are assigned, so the command properties below
        /// never read null when bindings first resolve.
        /// </summary>
        public Facade(AppModel model, MainWindow window)
        {
            _model = model;
            _window = window;
            // Every model notification is re-sent with the facade as sender; this lands only
            // because each facade property has the same name as the model property it reads, so a
            // renamed property on either side stops refreshing silently.
            model.PropertyChanged += (_, e) => PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises a change for any name the caller gives, for values that the model's own
        /// notifications do not cover.
        /// </summary>
        public void Raise(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The two-way properties; a write from the view goes straight into the model, and the
        /// model's own notification then refreshes the view.
        /// </summary>
        public string MatterName { get => _model.MatterName; set => _model.MatterName = value; }
        public int Server { get => _model.Server; set => _model.Server = value; }
        public bool DestinationLocked
        {
            get => _model.DestinationLocked;
            set => _model.DestinationLocked = value;
        }

        public bool AsksBeforeBuilding
        {
            get => _model.AsksBeforeBuilding;
            set => _model.AsksBeforeBuilding = value;
        }

        public string? Destination => _model.Destination;
        public string DestinationText => _model.DestinationText;
        public bool SignedIn => _model.SignedIn;
        public bool Busy => _model.Busy;
        public bool FilesEditable => _model.FilesEditable;
        public bool HasFiles => _model.HasFiles;
        public bool HasNotice => _model.HasNotice;
        public bool HasActivity => _model.HasActivity;
        public bool CanStop => _model.CanStop;
        public bool CanAcknowledge => _model.CanAcknowledge;
        public bool CanReveal => _model.CanReveal;
        public bool CanStartNew => _model.CanStartNew;
        public bool CanCancelRemote => _model.CanCancelRemote;
        public bool CanRetrySetup => _model.CanRetrySetup;
        public string Notice => _model.Notice;
        public Brush NoticeBrush => _model.NoticeBrush;
        public Brush NoticeTextBrush => _model.NoticeTextBrush;
        public Brush AccountNoticeBrush => _model.AccountNoticeBrush;
        public string NoticeGlyph => _model.NoticeGlyph;
        public Brush ConnectionBrush => _model.ConnectionBrush;
        public string ConnectionLabel => _model.ConnectionLabel;
        public string MembershipLine => _model.MembershipLine;
        public bool HasMembershipLine => _model.HasMembershipLine;
        public bool PaymentProblem => _model.PaymentProblem;
        public bool CanManageSubscription => _model.CanManageSubscription;
        public string Title => _model.Title;
        public string Version => _model.Version;
        public string ReadinessHint => _model.ReadinessHint;
        public string BuildReadinessHint => _model.BuildReadinessHint;
        public string PhaseLabel => _model.PhaseLabel;
        public string StatusMessage => _model.StatusMessage;
        public string Telemetry => _model.Telemetry;
        public string FileSummary => _model.FileSummary;

        // The lists bind directly, so item changes refresh the view by themselves.
        public ObservableCollection<DiscoverySelection> Files => _model.Files;
        public ObservableCollection<Activity> Activities => _model.Activities;
        public ObservableCollection<Activity> ActivityFeed => _model.ActivityFeed;

        public bool IsReviewSection => _model.IsReviewSection;
        public bool IsEvidenceSection => _model.IsEvidenceSection;
        public bool IsActivitySection => _model.IsActivitySection;

        public bool IsPlaybookReview => _model.IsPlaybookReview;
        public bool IsInitialReview => _model.IsInitialReview;
        public string ReviewTypeLabel => _model.ReviewTypeLabel;
        public bool ShowRunReviewType => _model.ShowRunReviewType;

        public bool ShowsAccount => _model.ShowsAccount;
        public bool ShowingRun => _model.ShowingRun;
        public bool RunWorking => _model.RunWorking;
        public bool ShowCompleted => _model.ShowCompleted;
        public bool ShowSetup => _model.ShowSetup;
        public string CompletedTitle => _model.CompletedTitle;
        public string CompletedBody => _model.CompletedBody;
        public string EvidenceCompletedBody => _model.EvidenceCompletedBody;
        public string CompletedGlyph => _model.CompletedGlyph;
        public Brush CompletedBrush => _model.CompletedBrush;
        public string Headline => _model.Headline;
        public string EvidenceHeadline => _model.EvidenceHeadline;
        public string RunStage => _model.RunStage;
        public string RunMessage => _model.RunMessage;
        public string ToolbarTitle => _model.ToolbarTitle;

        public string ActionLabel => _model.ActionLabel;
        public string StopLabel => _model.StopLabel;
        public string SubmitLabel => _model.SubmitLabel;
        public bool ShowStop => _model.ShowStop;
        public bool ShowRetrySetup => _model.ShowRetrySetup;
        public bool ShowConfirm => _model.ShowConfirm;
        public bool ShowGenerate => _model.ShowGenerate;
        public bool ShowBarNewReview => _model.ShowBarNewReview;
        public bool ShowBarReveal => _model.ShowBarReveal;
        public bool HasDestination => _model.HasDestination;
        public string? DestinationName => _model.DestinationName;
        public string? DestinationFolder => _model.DestinationFolder;
        public string? RunDestinationName => _model.RunDestinationName;
        public string DestinationButtonLabel => _model.DestinationButtonLabel;
        public string DestinationGlyph => _model.DestinationGlyph;
        public bool CanToggleLock => _model.CanToggleLock;
        public string DatabaseDestination => _model.DatabaseDestination;
        public string DatabaseDestinationName => _model.DatabaseDestinationName;
        public string AccountButtonLabel => _model.AccountButtonLabel;
        public string AccountHeadline => _model.AccountHeadline;
        public string AccountBody => _model.AccountBody;
        public string AccountConnectionGlyph => _model.AccountConnectionGlyph;
        public bool ShowActivationNote => _model.ShowActivationNote;

        /// <summary>
        /// Commands are read through the window so the view binds to one facade; each getter
        /// returns the instance created in the window's constructor, never a new one.
        /// </summary>
        public RelayCommand SignInCommand => _window.SignInCommand;
        public RelayCommand SignOutCommand => _window.SignOutCommand;
        public RelayCommand RefreshConnectionCommand => _window.RefreshConnectionCommand;
        public RelayCommand ManageSubscriptionCommand => _window.ManageSubscriptionCommand;
        public RelayCommand ChooseFilesCommand => _window.ChooseFilesCommand;
        public RelayCommand ChooseFolderCommand => _window.ChooseFolderCommand;
        public RelayCommand ClearFilesCommand => _window.ClearFilesCommand;
        public RelayCommand RemoveFileCommand => _window.RemoveFileCommand;
        public RelayCommand ChooseDestinationCommand => _window.ChooseDestinationCommand;
        public RelayCommand SubmitCommand => _window.SubmitCommand;
        public RelayCommand BuildEvidenceCommand => _window.BuildEvidenceCommand;
        public RelayCommand PrimaryCommand => _window.PrimaryCommand;
        public RelayCommand StopCommand => _window.StopCommand;
        public RelayCommand AcknowledgeCommand => _window.AcknowledgeCommand;
        public RelayCommand RevealCommand => _window.RevealCommand;
        public RelayCommand NewReviewCommand => _window.NewReviewCommand;
        public RelayCommand NewBuildCommand => _window.NewBuildCommand;
        public RelayCommand CancelRemoteCommand => _window.CancelRemoteCommand;
        public RelayCommand RetrySetupCommand => _window.RetrySetupCommand;
        public RelayCommand DismissNoticeCommand => _window.DismissNoticeCommand;
        public RelayCommand ShowReviewCommand => _window.ShowReviewCommand;
        public RelayCommand ShowEvidenceCommand => _window.ShowEvidenceCommand;
        public RelayCommand ShowActivityCommand => _window.ShowActivityCommand;
        public RelayCommand SelectPlaybookReviewCommand => _window.SelectPlaybookReviewCommand;
        public RelayCommand SelectInitialReviewCommand => _window.SelectInitialReviewCommand;
        public RelayCommand OpenAccountCommand => _window.OpenAccountCommand;
        public RelayCommand CloseAccountCommand => _window.CloseAccountCommand;
    }

    /// <summary>
    /// Get-only and assigned once in the constructor, so a binding that has the command holds it
    /// for the window's lifetime.
    /// </summary>
    public RelayCommand SignInCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand RefreshConnectionCommand { get; }
    public RelayCommand ManageSubscriptionCommand { get; }
    public RelayCommand ChooseFilesCommand { get; }
    public RelayCommand ChooseFolderCommand { get; }
    public RelayCommand ClearFilesCommand { get; }
    public RelayCommand RemoveFileCommand { get; }
    public RelayCommand ChooseDestinationCommand { get; }
    public RelayCommand SubmitCommand { get; }
    public RelayCommand BuildEvidenceCommand { get; }
    public RelayCommand PrimaryCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand AcknowledgeCommand { get; }
    public RelayCommand RevealCommand { get; }
    public RelayCommand NewReviewCommand { get; }
    public RelayCommand NewBuildCommand { get; }
    public RelayCommand CancelRemoteCommand { get; }
    public RelayCommand RetrySetupCommand { get; }
    public RelayCommand DismissNoticeCommand { get; }
    public RelayCommand ShowReviewCommand { get; }
    public RelayCommand ShowEvidenceCommand { get; }
    public RelayCommand ShowActivityCommand { get; }
    public RelayCommand SelectPlaybookReviewCommand { get; }
    public RelayCommand SelectInitialReviewCommand { get; }
    public RelayCommand OpenAccountCommand { get; }
    public RelayCommand CloseAccountCommand { get; }

    /// <summary>
    /// Order matters here: the commands exist before InitializeComponent and the DataContext, the
    /// size cap runs after XAML has set Height and Width, and Launch waits for Loaded.
    /// </summary>
    public MainWindow(AppModel model)
    {
        _model = model;

        // Each command pairs a model action with a model predicate; the predicates are read again
        // on every RefreshCommands, so enablement follows the model rather than being stored here.
        SignInCommand = new RelayCommand(model.SignIn, () => model.CanSignIn);
        // Sign out and Stop call the same model method; only forgetConnection differs, true here
        // and false for StopCommand.
        SignOutCommand = new RelayCommand(() => model.StopAsync(forgetConnection: true),
            () => model.CanSignOut);
        RefreshConnectionCommand = new RelayCommand(model.RefreshConnection, () => model.CanCheckConnection);
        ManageSubscriptionCommand = new RelayCommand(model.ManageSubscription, () => model.CanManageSubscription);
        ChooseFilesCommand = new RelayCommand(ChooseFiles, () => model.FilesEditable);
        ChooseFolderCommand = new RelayCommand(ChooseFolder, () => model.FilesEditable);
        // Clearing needs both an editable list and at least one file, so an empty list leaves the
        // button disabled.
        ClearFilesCommand = new RelayCommand(model.ClearFiles, () => model.FilesEditable && model.HasFiles);
        // The file's own remove x in the list, as WPF command targeting: the binding hands
        // it over as the parameter, so the command never needs widget access.
        RemoveFileCommand = new RelayCommand(
            file => { if (file is DiscoverySelection selection) model.RemoveFile(selection); },
            _ => model.FilesEditable);
        ChooseDestinationCommand = new RelayCommand(ChooseDestination, () => model.FilesEditable);
        SubmitCommand = new RelayCommand(model.Submit, () => model.CanSubmit);
        BuildEvidenceCommand = new RelayCommand(model.SubmitEvidence, () => model.CanBuild);
        // One button serves both sections: in Evidence it runs SubmitEvidence gated by CanBuild,
        // anywhere else Submit gated by CanSubmit. The enabled check and the action test
        // IsEvidenceSection the same way, so they always agree.
        PrimaryCommand = new RelayCommand(
            () => { if (model.IsEvidenceSection) model.SubmitEvidence(); else model.Submit(); },
            () => model.IsEvidenceSection ? model.CanBuild : model.CanSubmit);
        StopCommand = new RelayCommand(() => model.StopAsync(forgetConnection: false), () => model.CanStop);
        AcknowledgeCommand = new RelayCommand(model.Acknowledge, () => model.CanAcknowledge);
        RevealCommand = new RelayCommand(model.RevealResult, () => model.CanReveal);
        NewReviewCommand = new RelayCommand(model.NewPlaybook, () => model.CanStartNew);
        NewBuildCommand = new RelayCommand(model.NewBuild, () => model.CanStartNew);
        CancelRemoteCommand = new RelayCommand(model.CancelRemoteSession, () => model.CanCancelRemote);
        RetrySetupCommand = new RelayCommand(model.RetryStartup, () => model.CanRetrySetup);
        // This and the section, account and sheet commands below take no predicate and so are
        // always enabled; that is why RefreshCommands leaves them out.
        DismissNoticeCommand = new RelayCommand(model.DismissNotice);
        ShowReviewCommand = new RelayCommand(() => model.Section = AppSection.Review);
        ShowEvidenceCommand = new RelayCommand(() => model.Section = AppSection.Evidence);
        ShowActivityCommand = new RelayCommand(() => model.Section = AppSection.Activity);
        // Switching review type shares the FilesEditable gate with the file buttons, so the type
        // cannot change once the inputs are no longer editable.
        SelectPlaybookReviewCommand =
            new RelayCommand(() => model.ReviewType = PlaybookReviewType.Playbook, () => model.FilesEditable);
        SelectInitialReviewCommand =
            new RelayCommand(() => model.ReviewType = PlaybookReviewType.InitialReview, () => model.FilesEditable);
        OpenAccountCommand = new RelayCommand(() => model.ShowsAccount = true);
        CloseAccountCommand = new RelayCommand(() => model.ShowsAccount = false);

        InitializeComponent();

        // The default size assumes a roomy display; a laptop's own resolution must never push the
        // window (and its title bar) off screen, so the content gets capped to what is there.
        var area = SystemParameters.WorkArea;
        // Math.Max keeps the minimum even on a smaller screen. For example, Height 1000 on a
        // 768-high work area with MinHeight 600 becomes 768; with MinHeight 900 it stays 900.
        if (Height > area.Height) Height = Math.Max(MinHeight, area.Height);
        if (Width > area.Width) Width = Math.Max(MinWidth, area.Width);

        // Set after the commands and the size cap, so the first binding pass sees finished
        // commands.
        DataContext = new Facade(model, this);
        // Subscribed before OnModelChanged, so command states are refreshed before the focus logic
        // runs on the same change.
        model.PropertyChanged += (_, _) => RefreshCommands();
        model.PropertyChanged += OnModelChanged;

        _clock.Tick += (_, _) =>
        {
            // Only while busy, so an idle window raises nothing each second; RaiseDerived is what
            // makes time-based readouts advance between real model changes.
            if (model.Busy) model.RaiseDerived();
        };
        _clock.Start();

        // Launch waits for Loaded so that any state it sets is shown on a window that already
        // exists.
        Loaded += async (_, _) => await model.LaunchAsync();
    }

    /// <summary>
    /// A field initializer runs before the constructor body, so _clock exists when the constructor
    /// subscribes to Tick and starts it.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Needs OnSourceInitialized because the window handle exists only from this point;
        // earlier, WindowInteropHelper has no handle to give.
        UseDarkTitleBar(this);
    }

    /// <summary>Asks the system for a dark title bar and caption colour.</summary>
    internal static void UseDarkTitleBar(Window window)
    {
        // Any exception from the interop calls is swallowed, so the window opens either way and
        // keeps the default title bar.
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            int on = 1;
            DwmSetWindowAttribute(handle, 20, ref on, sizeof(int)); // IMMERSIVE_DARK_MODE
            int caption = 0x000B0E10;
            DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int)); // DWMWA_CAPTION_COLOR
        }
        catch (Exception)
        {
            // An older title bar keeps the system's own - the app is still complete.
        }
    }

    /// <summary>
    /// Declares the Windows desktop window manager call used for the title bar attributes; the
    /// returned result is not read.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Runs on every model property change whatever its name, so each predicated command rechecks
    /// its enabled state even when the change is unrelated.
    /// </summary>
    private void RefreshCommands()
    {
        foreach (var command in new[]
        {
            SignInCommand, SignOutCommand, RefreshConnectionCommand, ManageSubscriptionCommand,
            ChooseFilesCommand, ChooseFolderCommand, ClearFilesCommand, RemoveFileCommand,
            ChooseDestinationCommand,
            SubmitCommand, BuildEvidenceCommand, PrimaryCommand, StopCommand, AcknowledgeCommand, RevealCommand,
            NewReviewCommand, NewBuildCommand, CancelRemoteCommand, RetrySetupCommand,
            SelectPlaybookReviewCommand, SelectInitialReviewCommand
        })
        {
            command.Refresh();
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Acts only on ShowsAccount turning true; closing the sheet or any other property change
        // returns at once.
        if (e.PropertyName != nameof(AppModel.ShowsAccount) || !_model.ShowsAccount)
            return;
        // Bound visibility becomes real on the next layout pass; focus needs the real element.
        Dispatcher.BeginInvoke(() =>
        {
            // Checked again inside the callback because the sheet may have closed between queueing
            // and running, and focus must not jump to a hidden button.
            if (_model.ShowsAccount) AccountDoneButton.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // The sheet owns its keyboard while it is open: the button commands underneath it must not fire.
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With the sheet closed every key passes through untouched.
        if (!_model.ShowsAccount) return;
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // The pattern is grouped as control && (Key is Enter or O or S), so Ctrl+Enter, Ctrl+O and
        // Ctrl+S are swallowed while the sheet is open; the same keys without Ctrl still reach the
        // sheet.
        if (control && e.Key is Key.Enter or Key.O or Key.S)
        {
            e.Handled = true;
            return;
        }
        // Escape closes the sheet and is marked handled, so it goes no further; every other key
        // reaches the sheet's own controls.
        if (e.Key != Key.Escape) return;
        _model.ShowsAccount = false;
        e.Handled = true;
    }

    private void ChooseFiles()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add discovery files",
            Multiselect = true,
            CheckFileExists = true,
            Filter = "Discovery files|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.heic;" +
                "*.mp3;*.m4a;*.wav;*.mp4;*.mov;*.txt;*.docx;*.doc;*.zip;*.jsonl|All files|*.*"
        };
        // ShowDialog returns a nullable bool, so comparing to true skips both cancel and null;
        // every selected path goes to the model in one call.
        if (dialog.ShowDialog(this) == true) _model.AddFiles(dialog.FileNames);
    }

    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Add a folder of discovery files",
            Multiselect = true
        };
        // Folders go to the same AddFiles as files; this window never looks inside them.
        if (dialog.ShowDialog(this) == true) _model.AddFiles(dialog.FolderNames);
    }

    private void ChooseDestination()
    {
        // With a current destination the dialog opens on it: a destination of reports\brief.pdf
        // starts in reports with brief.pdf filled in; without one it starts in Documents as
        // playbook.pdf.
        string? current = _model.Destination;
        var dialog = new SaveFileDialog
        {
            Title = "Save playbook to",
            Filter = "PDF document|*.pdf",
            DefaultExt = "pdf",
            AddExtension = true,
            OverwritePrompt = false,
            FileName = current is null ? "playbook.pdf" : Path.GetFileName(current),
            InitialDirectory = current is null
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(current)
        };
        // OverwritePrompt is off, so choosing an existing file raises no prompt here; the chosen
        // name goes to the model unchanged.
        if (dialog.ShowDialog(this) == true) _model.SetDestination(dialog.FileName);
    }

    /// <summary>The file box beside Add: Enter adds whatever is in it.</summary>
    private void OnFilePathKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter is the only key that acts; the handler returns for anything else, and for a sender
        // that is not a TextBox.
        if (e.Key != System.Windows.Input.Key.Enter || sender is not TextBox box) return;
        e.Handled = true;
        // Surrounding quotes are stripped, so a path pasted as "reports\a.pdf" arrives as
        // reports\a.pdf; a box that is blank after trimming does nothing.
        string typed = box.Text.Trim().Trim('"');
        if (typed.Length == 0) return;
        string resolved;
        // Environment variables such as %USERPROFILE% are expanded and relative paths are made
        // absolute against the current directory; if that throws, the text as typed is passed on
        // and the model decides.
        try { resolved = Path.GetFullPath(Environment.ExpandEnvironmentVariables(typed)); }
        catch (Exception) { resolved = typed; }
        // The box clears only when the model reports success, so refused text stays in place for
        // correction.
        if (_model.AddFiles([resolved])) box.Clear();
    }

    /// <summary>
    ///   Puts the model's destination text back into the box, so the box stays truthful
    ///   without per-letter commits.
    /// </summary>
    private void ShowDestinationText(TextBox box) =>
        box.SetCurrentValue(TextBox.TextProperty, _model.DestinationText);

    /// <summary>The destination box's Enter: redirect the save to what the box holds.</summary>
    private void OnDestinationKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits the box through the model and then rewrites the box from the model, so
        // text the model refused or changed shows what it actually holds.
        if (e.Key != System.Windows.Input.Key.Enter || sender is not TextBox box) return;
        _model.UseDestination(box.Text);
        ShowDestinationText(box);
        e.Handled = true;
    }

    /// <summary>Leaving the box is the return too — a box Tab walks off should not lie about where Build saves.</summary>
    private void OnDestinationLostFocus(object sender, RoutedEventArgs e)
    {
        // Senders that are not text boxes are ignored, as in the Enter handler.
        if (sender is not TextBox box) return;
        // Commits only text that differs from the model's, so tabbing through an unchanged box
        // does not send the same destination again.
        if (box.Text != _model.DestinationText) _model.UseDestination(box.Text);
        // Runs whether or not anything was committed, so the box always ends on the model's text.
        ShowDestinationText(box);
    }

    private void Highlight(object sender, bool on)
    {
        // A Border turns bright only when on is true; otherwise it goes back to the line brush,
        // and a sender that is not a Border is left alone.
        if (sender is Border border && on)
            border.BorderBrush = (System.Windows.Media.Brush)FindResource("BrassBrightBrush");
        else if (sender is Border plain)
            plain.BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush");
    }

    private void OnFilesDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // A drag is accepted only when it carries files and the file list is editable; anything
        // else shows the no-drop cursor and no highlight.
        bool dropping = e.Data.GetDataPresent(DataFormats.FileDrop) && _model.FilesEditable;
        e.Effects = dropping ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        Highlight(sender, dropping);
        // Marked handled so that the Effects chosen here are the ones the drag shows.
        e.Handled = true;
    }

    private void OnDestinationDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // The drop claims a destination too, so a locked destination refuses it the same way
        // the folder button does.
        bool dropping = e.Data.GetDataPresent(DataFormats.FileDrop)
            && _model.FilesEditable && !_model.DestinationLocked;
        // The destination card also refuses while the destination is locked, so the cursor matches
        // a drop the folder button would refuse too.
        e.Effects = dropping ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        Highlight(sender, dropping);
        e.Handled = true;
    }

    /// <summary>
    /// Both cards share this handler to drop the highlight when the drag leaves them.
    /// </summary>
    private void OnCardDragLeave(object sender, System.Windows.DragEventArgs e) => Highlight(sender, on: false);

    private void OnFilesDrop(object sender, System.Windows.DragEventArgs e)
    {
        // The highlight is cleared before the data is checked, so a drop with no file paths still
        // leaves the card unlit.
        Highlight(sender, on: false);
        // GetData yields a string array only for file drops; any other data returns without
        // calling the model.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;
        _model.AddFiles(dropped);
    }

    private void OnDestinationDrop(object sender, System.Windows.DragEventArgs e)
    {
        Highlight(sender, on: false);
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;
        // Every dropped path is passed on; choosing which one becomes the destination is left to
        // the model.
        _model.UseDroppedDestination(dropped);
    }

    /// <summary>
    ///   Every way the window closes — title bar, alt-F4, taskbar — goes through the model's
    ///   shutdown first; the window closes only once that has finished.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // The second close, the one CloseAfterShutdownAsync makes after setting _closed, passes
        // straight through to the base handler.
        if (_closed)
        {
            base.OnClosing(e);
            return;
        }

        // The first request is always cancelled, whatever its source, so the window stays open
        // while shutdown runs.
        e.Cancel = true;
        // Repeat requests during shutdown are cancelled and ignored, so ShutdownAsync runs once.
        if (_closing) return;
        _closing = true;
        // Disabling the window blocks input and commands while shutdown is in progress.
        IsEnabled = false;
        // The returned task is not awaited; CloseAfterShutdownAsync catches shutdown errors
        // itself, and OnClosing must return so the cancel takes effect.
        CloseAfterShutdownAsync();
    }

    /// <summary>
    ///   Shuts the model down and only then lets the window close. async void here would let
    ///   a faulted shutdown crash the process; a shutdown failure must not block exit.
    /// </summary>
    private async Task CloseAfterShutdownAsync()
    {
        // Yielding lets OnClosing return first, so no part of the shutdown runs inside the Closing
        // event.
        await Task.Yield();
        // Any exception from shutdown is caught and dropped, so a failed shutdown still ends with
        // the window closing.
        try { await _model.ShutdownAsync(); }
        catch (Exception)
        {
            // Exit must proceed regardless.
        }
        // Set before Close is called, so the next OnClosing takes the pass-through branch instead
        // of cancelling again.
        _closed = true;
        // Stopped so no tick calls RaiseDerived on a model that has already shut down.
        _clock.Stop();
        // Close is queued at Background priority rather than called inline, so it runs after this
        // continuation has finished and pending higher-priority dispatcher work is done.
        await Dispatcher.InvokeAsync(Close, DispatcherPriority.Background);
    }
}
