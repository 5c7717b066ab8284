/*
 * The application's start. --selftest runs the checks and exits with their code. A second
 * instance hands its callback (or a request to come forward) to the first and exits. The first
 * instance holds the single-instance mutex while it lives, registers the callback scheme, creates
 * the real objects, shows the window and listens for what later instances forward.
 */
using System.IO;
using System.Windows;
using DalviTo.Core;

namespace DalviTo.App;

public partial class App : Application
{
    /// <summary>The app's own data folder; the encrypted temporary files sit in it.</summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviToData", "Playbook");

    Mutex? _instance;
    readonly CancellationTokenSource _listening = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args is ["--selftest", var report, ..])
        {
            Shutdown(SelfTest.Run(report));
            return;
        }
        var callback = e.Args.FirstOrDefault(Pkce.LooksLikeCallback);
        _instance = SingleInstance.TryAcquire();
        if (_instance is null)
        {
            SingleInstance.Forward(callback is null ? SingleInstance.ActivateMessage : SingleInstance.UrlPrefix + callback);
            Shutdown();
            return;
        }
        UriSchemeRegistration.Register();

        var store = new DpapiSecretStore(Path.Combine(DataRoot, "secure"));
        var transport = new HttpClientTransport();
        var browser = new SystemBrowser();
        var auth = new CognitoAuth(store, transport, browser);
        var api = new BackendApi(auth, transport);
        var vault = new EncryptedTemporaryFiles(null, store);
        var pipeline = new Pipeline(api, new S3Transfers(), vault);
        var model = new AppModel(auth, api, pipeline, vault, Settings.Load());
        api.Log = model.AddActivity;
        var window = new MainWindow(model);
        MainWindow = window;
        window.Show();

        _ = SingleInstance.ListenAsync(message => Dispatcher.Invoke(() =>
        {
            if (message.StartsWith(SingleInstance.UrlPrefix, StringComparison.Ordinal) &&
                Uri.TryCreate(message[SingleInstance.UrlPrefix.Length..], UriKind.Absolute, out var uri))
                browser.Deliver(uri);
            else if (message == SingleInstance.ActivateMessage)
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            }
        }), _listening.Token);
        if (callback is not null && Uri.TryCreate(callback, UriKind.Absolute, out var own)) browser.Deliver(own);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _listening.Cancel();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
