/*
 * Joins Core to the stand-ins as the app joins it to the real servers: CognitoAuth and BackendApi
 * send through HttpClientTransport, S3Transfers through its own HttpClient, all over one
 * ServiceStub, with a clock the test can move and a vault in a scratch folder.
 */
using DalviTo.Core;
using DalviTo.Stubs;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace DalviTo.Core.Tests;

public sealed class Harness : IDisposable
{
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
    public readonly string Folder = Directory.CreateTempSubdirectory("dalvito-").FullName;
    public readonly ServiceStub Service;
    public readonly InMemorySecretStore Store = new();
    public readonly SwitchTransport Transport;
    public readonly ReviewerBrowser Browser;
    public readonly CognitoAuth Auth;
    public readonly BackendApi Api;
    public readonly S3Transfers Transfers;
    public readonly EncryptedTemporaryFiles Vault;

    public Harness(IAuthenticationBrowser? browser = null)
    {
        Service = new ServiceStub(() => Now);
        Transport = new SwitchTransport(new HttpClientTransport(new HttpClient(Service, disposeHandler: false)));
        Browser = new ReviewerBrowser(Service);
        Auth = new CognitoAuth(Store, Transport, browser ?? Browser, () => Now);
        Api = new BackendApi(Auth, Transport);
        Transfers = new S3Transfers(new HttpClient(Service, disposeHandler: false), clock: () => Now);
        Vault = new EncryptedTemporaryFiles(Path.Combine(Folder, "vault"), Store);
        Vault.LaunchCleanup();
    }

    /// <summary>Signed in, with a paid membership of this many runs.</summary>
    public static async Task<Harness> PaidAsync(int runs = 5)
    {
        var harness = new Harness();
        await harness.Auth.SignInAsync();
        harness.Service.MakePaid(runs);
        return harness;
    }

    public string Write(string name, byte[] data)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    public string Pdf(string name, int pages)
    {
        var builder = new PdfDocumentBuilder();
        for (var page = 0; page < pages; page++) builder.AddPage(PageSize.A4);
        return Write(name, builder.Build());
    }

    public void Dispose()
    {
        Vault.Dispose();
        Transfers.Dispose();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// Passes requests on, or fails them as a lost connection does while Offline; Alter, when set,
/// changes each reply body on its way back.
/// </summary>
public sealed class SwitchTransport(IHttpTransport inner) : IHttpTransport
{
    public bool Offline { get; set; }
    public Func<byte[], byte[]>? Alter { get; set; }

    public async Task<HttpReply> SendAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken cancellation)
    {
        if (Offline) throw new HttpRequestException("offline");
        var reply = await inner.SendAsync(request, timeout, cancellation);
        return Alter is null ? reply : reply with { Body = Alter(reply.Body) };
    }
}
