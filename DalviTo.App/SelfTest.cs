/*
 * Runs a fixed list of checks in order through a local helper that turns any exception into a
 * counted FAIL line, so one failing check never stops the rest. The storage checks share a scratch
 * folder under the temp directory. Both network checks share one HTTP client with a 30-second
 * timeout. The method returns 1 when any check failed.
 */
using System.IO;
using System.Net.Http;
using System.Text;

namespace DalviTo.App;

/// <summary>
/// <c>--selftest</c>: non-destructive integration checks of the configuration, PKCE and callback parsing,
/// Windows data protection, the encrypted temporary files, URI scheme registration and TLS reachability
/// of the hosted UI and the API.
/// Outcomes are written to the report file given on the command line; 0 means all checks passed.
/// </summary>
public static class SelfTest
{
    public static int Run(string reportPath)
    {
        var lines = new List<string>();
        var failures = 0;
        // PASS is added only after the action returns, and a failure line records the exception's
        // type name and message.
        void Check(string name, Action action)
        {
            try { action(); lines.Add("PASS " + name); }
            catch (Exception exception) { failures++; lines.Add($"FAIL {name}: {exception.GetType().Name} {exception.Message}"); }
        }

        Check("configuration", () =>
        {
            if (Core.BackendConfiguration.Region != "us-west-2") throw new Exception("region");
            if (Core.BackendConfiguration.HostedUI.Host != "auth.dalvito.com") throw new Exception("hosted ui");
            if (Core.ApiConfig.Sessions.AbsolutePath != "/v1/sessions")
                throw new Exception(Core.ApiConfig.Sessions.AbsoluteUri);
        });
        Check("pkce-rfc7636", () =>
        {
            var pkce = new Core.Pkce();
            // A SHA-256 challenge in unpadded base64url is always 43 characters, and the verifier
            // is required to have that same length here.
            if (pkce.Verifier.Length != 43 || pkce.Challenge.Length != 43)
                throw new Exception("lengths");
            if (!pkce.AuthorizationUrl.AbsoluteUri.Contains("code_challenge_method=S256"))
                throw new Exception("url");
        });

        var scratch = Path.Combine(Path.GetTempPath(), "ad-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);

        Check("dpapi-roundtrip", () =>
        {
            var store = new DpapiSecretStore(Path.Combine(scratch, "secure"));
            var payload = System.Security.Cryptography.RandomNumberGenerator.GetBytes(2048);
            store.Write(payload, "tokens");
            if (!store.Read("tokens").SequenceEqual(payload)) throw new Exception("mismatch");
            // The stored file must not contain the plaintext.
            var raw = File.ReadAllBytes(Path.Combine(scratch, "secure", "tokens.bin"));
            // Only the first 16 payload bytes are searched for, which is enough to detect that the
            // payload was written without protection.
            if (raw.AsSpan().IndexOf(payload.AsSpan(0, 16)) >= 0) throw new Exception("stored in clear");
            store.Delete("tokens");
            // After Delete, Read must return null rather than throw.
            if (store.Read("tokens") is not null) throw new Exception("delete");
        });

        Check("vault-roundtrip", () =>
        {
            using var vault = new Core.EncryptedTemporaryFiles(Path.Combine(scratch, "vault"),
                new DpapiSecretStore(Path.Combine(scratch, "secure2")));
            vault.LaunchCleanup();
            // Spans more than one MB, so more than one chunk is appended.
            var pdf = System.Security.Cryptography.RandomNumberGenerator.GetBytes(Core.EncryptedTemporaryFiles.MaxChunk + 999);
            var token = vault.Create();
            // MaxChunk + 999 bytes split into MaxChunk pieces gives two appends: 1,048,576 bytes,
            // then 999.
            foreach (var chunk in pdf.Chunk(Core.EncryptedTemporaryFiles.MaxChunk)) vault.Append(chunk, token);
            var destination = Path.Combine(scratch, "out.pdf");
            // SaveAsync receives the expected SHA-256 hex digest and the byte length of the whole
            // payload, and the output file is then compared byte for byte.
            vault.SaveAsync(token, destination,
                Core.FileDigest.Hex(System.Security.Cryptography.SHA256.HashData(pdf)), pdf.Length,
                CancellationToken.None).GetAwaiter().GetResult();
            if (!File.ReadAllBytes(destination).SequenceEqual(pdf)) throw new Exception("mismatch");
            // If an earlier step throws, Cleanup is skipped, and removing the scratch folder is
            // the only cleanup left.
            vault.Cleanup();
        });

        Check("uri-scheme-registration", () =>
        {
            // Writes the real per-user registration. Register swallows its own errors, so a
            // failure shows up only through IsRegistered.
            UriSchemeRegistration.Register();
            if (!UriSchemeRegistration.IsRegistered()) throw new Exception("HKCU key missing");
        });
        Check("callback-parsing", () =>
        {
            var pkce = new Core.Pkce();
            // Uses the instance's own state, so this covers only the matching-state path.
            var parsed = pkce.CodeFrom(new Uri($"dalvito://auth?code=abc&state={pkce.State}"));
            if (parsed != "abc") throw new Exception(parsed);
        });

        using var client = Core.PrivateHttp.CreateClient(TimeSpan.FromSeconds(30));
        Check("tls-cognito-hosted-ui", () =>
        {
            using var response = client.GetAsync(Core.BackendConfiguration.Hosted("oauth2/authorize")).GetAwaiter().GetResult();
            lines.Add("INFO cognito status " + ((int)response.StatusCode));
            // Any status below 500 passes, because the check proves the TLS connection and
            // routing, not a usable sign-in page.
            if ((int)response.StatusCode >= 500) throw new Exception("status " + ((int)response.StatusCode));
        });
        Check("tls-api-gateway-unauthenticated", () =>
        {
            using var response = client.GetAsync(Core.ApiConfig.Entitlements).GetAwaiter().GetResult();
            lines.Add("INFO api status " + ((int)response.StatusCode));
            // Without credentials the API must refuse with 401 or 403, so both a 200 and a server
            // error fail the check.
            if ((int)response.StatusCode is not 401 and not 403) throw new Exception("expected 401/403, got " + ((int)response.StatusCode));
        });

        // Removal is best effort, and a leftover folder does not change the result.
        try { Directory.Delete(scratch, true); } catch { }

        lines.Add(failures == 0 ? "RESULT PASS" : $"RESULT FAIL ({failures})");
        File.WriteAllText(reportPath, string.Join('\n', lines) + "\n", Encoding.UTF8);
        return failures == 0 ? 0 : 1;
    }
}
