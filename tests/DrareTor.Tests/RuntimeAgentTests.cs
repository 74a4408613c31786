/*
 * Starts the Runtime Agent as a separate dotnet process on a loopback port and drives its
 * management API over HTTP or HTTPS. The tests check credentials, package staging, activation and
 * rollback, engine control, and the HMI Runtime the agent launches. Every process goes through
 * Start, which passes the data folder, the HMI URL and the Runtime path, and records the process
 * for Dispose to kill. StartAgentAsync picks a fresh management port and waits until
 * api/management/live answers. _scheme is read when processes and clients are built, so the HTTPS
 * test switches it first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using DrareTor.ProjectPackaging;

namespace DrareTor.Tests;

/// <summary>Runs the Runtime Agent program as a user does (its own process, http on loopback) and drives its API.</summary>
public sealed class RuntimeAgentTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so agents in different tests do not share a data
    /// directory.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "draretor-agent-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every started process, including the finished reset run, is kept so Dispose can kill
    /// whatever still runs.
    /// </summary>
    private readonly List<Process> _processes = [];
    /// <summary>
    /// The HMI port is chosen once per instance, so the Runtime comes back on the same port after
    /// engine restarts and after a new agent starts.
    /// </summary>
    private readonly int _hmiPort = FreePort();
    private string _scheme = "http";

    private string DataDirectory => Path.Combine(_directory, "data");

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // Killing the whole tree also ends any Runtime the agent launched.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
            }
            process.Dispose();
        }

        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task FirstStart_WritesAdministrator_ResetReplacesIt_AndOnlyLiveIsAnonymous()
    {
        var (agent, stop) = await StartAgentAsync();
        // The first start writes the administrator token to agent.token in the data folder, and
        // credentials.json must not contain it in plain form.
        var token = (await File.ReadAllTextAsync(Path.Combine(DataDirectory, "agent.token"))).Trim();
        Assert.True(token.Length >= 32);
        Assert.DoesNotContain(token, await File.ReadAllTextAsync(Path.Combine(DataDirectory, "credentials.json")));
        // Only the live probe answers without a token; status refuses a missing token and a wrong
        // one alike with 401.
        Assert.Equal(HttpStatusCode.OK, (await agent.GetAsync("api/management/live")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync("api/management/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(agent, HttpMethod.Get, "api/management/status", "wrong-token")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send(agent, HttpMethod.Get, "api/management/status", token)).StatusCode);
        stop();

        // The reset runs as its own process on the same data folder after the agent is gone; it
        // exits 0, rewrites agent.token and prints the new token.
        var reset = RunAgent("--reset-credentials");
        Assert.Equal(0, reset.ExitCode);
        var replaced = (await File.ReadAllTextAsync(Path.Combine(DataDirectory, "agent.token"))).Trim();
        Assert.Contains(replaced, reset.Output);

        (agent, _) = await StartAgentAsync();
        // After the agent starts again, the old token is refused and the replaced one works.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(agent, HttpMethod.Get, "api/management/status", token)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send(agent, HttpMethod.Get, "api/management/status", replaced)).StatusCode);

        // 61 requests with guessed tokens follow the earlier wrong ones, and by the last of them
        // the agent answers 429 instead of 401.
        var last = HttpStatusCode.OK;
        for (var attempt = 0; attempt < 61; attempt++)
            last = (await Send(agent, HttpMethod.Get, "api/management/info", "guess-" + attempt)).StatusCode;
        Assert.Equal(HttpStatusCode.TooManyRequests, last);
    }

    [Fact]
    public async Task IssuedCredential_HoldsOnlyItsCapabilities_UntilRevoked()
    {
        var (agent, _) = await StartAgentAsync();
        var admin = AdminToken();

        // Issues a credential named viewer that holds only Agent.Status for 7 days; the response
        // carries its secret and the credential record with its id.
        var issued = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/credentials", admin,
            new { name = "viewer", capabilities = "Agent.Status", lifetimeDays = 7 }));
        var secret = issued.GetProperty("secret").GetString()!;
        var id = issued.GetProperty("credential").GetProperty("id").GetString()!;
        Assert.Equal(HttpStatusCode.OK, (await Send(agent, HttpMethod.Get, "api/management/status", secret)).StatusCode);
        // Agent.Status admits only status: listing credentials and starting the engine give 403
        // Forbidden, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(agent, HttpMethod.Get, "api/management/credentials", secret)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(agent, HttpMethod.Post, "api/management/engine/start", secret)).StatusCode);

        var listed = await ReadJson(await Send(agent, HttpMethod.Get, "api/management/credentials", admin));
        // Two credentials are listed, the administrator from the first start and viewer, and the
        // listing does not contain the secret.
        Assert.Equal(2, listed.GetProperty("credentials").GetArrayLength());
        Assert.DoesNotContain(secret, listed.GetRawText());

        Assert.Equal(HttpStatusCode.OK, (await Send(agent, HttpMethod.Post, $"api/management/credentials/{id}/revoke", admin)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(agent, HttpMethod.Get, "api/management/status", secret)).StatusCode);
        // The administrator credential, id credential_administrator, cannot be revoked; the
        // attempt gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(agent, HttpMethod.Post, "api/management/credentials/credential_administrator/revoke", admin)).StatusCode);
    }

    [Fact]
    public async Task Deploy_StagesActivatesSecondRelease_AndRollsBackToFirst()
    {
        var (agent, _) = await StartAgentAsync();
        var admin = AdminToken();
        var first = await WritePackageAsync("line-one");
        var second = await WritePackageAsync("line-two");

        // A well-formed 64-digit hex digest that differs from the package's SHA-256 makes staging
        // fail with 400.
        var wrong = await Stage(agent, admin, first, "00" + new string('0', 62));
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        var firstId = await StageAndActivateAsync(agent, admin, first);
        // The Runtime's /health names the active package's project id, which tells the two
        // releases apart.
        Assert.Equal("line-one", await HmiProjectAsync());
        var secondId = await StageAndActivateAsync(agent, admin, second);
        Assert.Equal("line-two", await HmiProjectAsync());

        var status = await ReadJson(await Send(agent, HttpMethod.Get, "api/management/status", admin));
        // After two activations, status names the second release as current and the first as
        // previous.
        Assert.Equal(secondId, status.GetProperty("currentReleaseId").GetString());
        Assert.Equal(firstId, status.GetProperty("previousReleaseId").GetString());
        Assert.True(status.GetProperty("engine").GetProperty("isRunning").GetBoolean());

        // Rollback takes no release id; it activates the previous release, and current and
        // previous then swap.
        var rollback = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/projects/rollback", admin));
        Assert.True(rollback.GetProperty("success").GetBoolean(), rollback.GetRawText());
        Assert.Equal(firstId, rollback.GetProperty("activeReleaseId").GetString());
        Assert.Equal("line-one", await HmiProjectAsync());
        status = await ReadJson(await Send(agent, HttpMethod.Get, "api/management/status", admin));
        Assert.Equal(firstId, status.GetProperty("currentReleaseId").GetString());
        Assert.Equal(secondId, status.GetProperty("previousReleaseId").GetString());
    }

    [Fact]
    public async Task Engine_StopsStartsRestarts_AutoStarts_AndPassesDiagnosticsAndConsoleLinkThrough()
    {
        var (agent, stop) = await StartAgentAsync();
        var admin = AdminToken();
        var releaseId = await StageAndActivateAsync(agent, admin, await WritePackageAsync("line-one"));

        var stopped = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/engine/stop", admin));
        Assert.False(stopped.GetProperty("isRunning").GetBoolean());
        // A stop through the API is recorded as graceful, and runtime diagnostics answer 409 while
        // no Runtime runs.
        Assert.True(stopped.GetProperty("lastExit").GetProperty("gracefulStop").GetBoolean(), stopped.GetRawText());
        Assert.Equal(HttpStatusCode.Conflict, (await Send(agent, HttpMethod.Get, "api/management/runtime/diagnostics", admin)).StatusCode);

        var started = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/engine/start", admin));
        Assert.True(started.GetProperty("isRunning").GetBoolean());
        var restarted = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/engine/restart", admin));
        // Restart launches a new Runtime process, so the process id changes, and WaitForHmiAsync
        // returns the id /health reports once the project is served.
        Assert.NotEqual(started.GetProperty("processId").GetInt32(), restarted.GetProperty("processId").GetInt32());
        Assert.Equal(restarted.GetProperty("processId").GetInt32(), await WaitForHmiAsync("line-one"));

        var info = await ReadJson(await Send(agent, HttpMethod.Get, "api/management/info", admin));
        Assert.Equal(releaseId, info.GetProperty("currentReleaseId").GetString());
        Assert.Equal(HttpStatusCode.OK, (await Send(agent, HttpMethod.Get, "api/management/ready", admin)).StatusCode);
        // Only line-one was staged in this test, so exactly one release is listed.
        Assert.Equal(1, (await ReadJson(await Send(agent, HttpMethod.Get, "api/management/releases", admin))).GetArrayLength());
        Assert.NotEqual(0, (await ReadJson(await Send(agent, HttpMethod.Get, "api/management/logs?limit=50", admin))).GetArrayLength());
        Assert.Contains("AgentEngineRestarted", (await ReadJson(await Send(agent, HttpMethod.Get, "api/management/audit", admin))).GetRawText());
        var diagnostics = await ReadJson(await Send(agent, HttpMethod.Get, "api/management/runtime/diagnostics", admin));
        Assert.Equal("line-one", diagnostics.GetProperty("project").GetString());

        var link = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/runtime/console-link", admin));
        // Redirects are off so the test sees the Set-Cookie of the redeem response itself.
        using var hmi = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://127.0.0.1:{_hmiPort}/") };
        var redeemPath = link.GetProperty("redeemPath").GetString()!.TrimStart('/');
        Assert.True((await hmi.GetAsync(redeemPath)).Headers.Contains("Set-Cookie"), link.GetRawText());
        // A second redeem of the same path sets no cookie, so a link works once.
        Assert.False((await hmi.GetAsync(redeemPath)).Headers.Contains("Set-Cookie"));

        // A credential holding only Agent.IssueConsoleLink gets a link whose permissions are
        // limited to Runtime.View and Runtime.ViewHistory.
        var issued = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/credentials", admin, new { name = "operator", capabilities = "Agent.IssueConsoleLink" }));
        var limited = await ReadJson(await Send(agent, HttpMethod.Post, "api/management/runtime/console-link", issued.GetProperty("secret").GetString()!));
        Assert.Equal("Runtime.View, Runtime.ViewHistory", limited.GetProperty("permissions").GetString());

        // After the agent's tree is killed, a new agent on the same data folder brings the release
        // back up on its own; it was activated with autoStart set.
        stop();
        await StartAgentAsync();
        Assert.NotEqual(0, await WaitForHmiAsync("line-one"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Https_RuntimeServesTheAgentCertificate_FromPasswordFileOrStore(bool fromStore)
    {
        // Set before any process or client is built, so the agent and Runtime URLs both use https.
        _scheme = "https";
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // A PKCS#12 copy loaded with its private key, which is the form added to the current
        // user's personal store.
        using var stored = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        // Thumbprint arguments are the default, and the file case below replaces them.
        string[] extra = ["--certificate-thumbprint", certificate.Thumbprint];
        if (fromStore)
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(stored);
        }
        else
        {
            Directory.CreateDirectory(DataDirectory);
            // The file case writes agent.pfx under a password into the data folder and keeps the
            // password, ending in a newline, in a separate file outside it.
            await File.WriteAllBytesAsync(Path.Combine(DataDirectory, "agent.pfx"), certificate.Export(X509ContentType.Pfx, "pfx-secret"));
            extra = ["--certificate-password-file", Path.Combine(_directory, "agent.password")];
            await File.WriteAllTextAsync(extra[1], "pfx-secret\n");
        }

        try
        {
            var (agent, _) = await StartAgentAsync(extra);
            await StageAndActivateAsync(agent, AdminToken(), await WritePackageAsync("line-one"));
            string? served = null;
            // Accepts any server certificate but records the thumbprint presented, so the test can
            // check which certificate the Runtime served.
            using var hmi = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, peer, _, _) => (served = peer?.Thumbprint) is not null });
            var health = await hmi.GetFromJsonAsync<JsonElement>($"https://127.0.0.1:{_hmiPort}/health");
            Assert.Equal("line-one", health.GetProperty("project").GetString());
            Assert.Equal(certificate.Thumbprint, served);
        }
        finally
        {
            // Removes the certificate from the user's store even when the test fails.
            if (fromStore)
                store.Remove(stored);
        }
    }

    /// <summary>
    /// Starts an agent on a new management port and returns a client for it plus an action that
    /// kills its process tree.
    /// </summary>
    private async Task<(HttpClient Client, Action Stop)> StartAgentAsync(params string[] extra)
    {
        var port = FreePort();
        var process = Start(["--urls", $"{_scheme}://127.0.0.1:{port}", .. extra]);
        // Accepting any server certificate lets the same client reach the agent over self-signed
        // HTTPS.
        var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            BaseAddress = new Uri($"{_scheme}://127.0.0.1:{port}/"),
            Timeout = TimeSpan.FromMinutes(2)
        };
        // Retries the live probe every 200 ms up to 150 times, about 30 seconds; when attempts run
        // out or the process has exited, the connection error propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await client.GetAsync("api/management/live");
                break;
            }
            catch (HttpRequestException) when (attempt < 150 && !process.HasExited)
            {
                await Task.Delay(200);
            }
        }

        return (client, () =>
        {
            process.Kill(entireProcessTree: true);
            // Waits for exit so the process is gone before the caller goes on.
            process.WaitForExit();
        });
    }

    /// <summary>
    /// Runs the agent to completion with the given arguments and returns its exit code and its
    /// whole standard output.
    /// </summary>
    private (int ExitCode, string Output) RunAgent(params string[] extra)
    {
        var process = Start(extra);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private Process Start(params string[] extra)
    {
        // Reuses the running host when it is dotnet, otherwise relies on dotnet being found on the
        // PATH.
        var start = new ProcessStartInfo(Environment.ProcessPath is { } host && Path.GetFileNameWithoutExtension(host) == "dotnet" ? host : "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The agent dll is taken from beside the test binaries, and the extra arguments follow the
        // fixed ones.
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "DrareTor.Runtime.Agent.dll"), "--data", DataDirectory,
                     "--hmi-urls", $"{_scheme}://127.0.0.1:{_hmiPort}", "--runtime", RuntimePath() }.Concat(extra))
            start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        // RunAgent reads standard output synchronously, which cannot be mixed with asynchronous
        // reading, so the reset run is left out; other runs drain both redirected streams so a
        // full pipe does not block the child.
        if (!extra.Contains("--reset-credentials"))
        {
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        _processes.Add(process);
        return process;
    }

    /// <summary>
    /// The administrator token as it currently stands in agent.token, including after a reset.
    /// </summary>
    private string AdminToken() => File.ReadAllText(Path.Combine(DataDirectory, "agent.token")).Trim();

    private async Task<string> StageAndActivateAsync(HttpClient agent, string token, string package)
    {
        // Stages with the package's real SHA-256 in lowercase hex, then activates the release
        // named in the response with autoStart so the Runtime comes up on the HMI port.
        var staged = await ReadJson(await Stage(agent, token, package, Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(package)))));
        var releaseId = staged.GetProperty("release").GetProperty("id").GetString()!;
        var activated = await ReadJson(await Send(agent, HttpMethod.Post, $"api/management/projects/{releaseId}/activate", token, new { autoStart = true }));
        Assert.True(activated.GetProperty("success").GetBoolean(), activated.GetRawText());
        return releaseId;
    }

    private static async Task<HttpResponseMessage> Stage(HttpClient agent, string token, string package, string sha256)
    {
        // The body is the raw package bytes, and the expected digest goes in X-Package-Sha256.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/management/projects/stage") { Content = new ByteArrayContent(await File.ReadAllBytesAsync(package)) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Package-Sha256", sha256);
        return await agent.SendAsync(request);
    }

    private async Task<string?> HmiProjectAsync()
    {
        // Reads /health once over plain http with no retry, so the Runtime must already be
        // serving, as after a successful activation.
        using var hmi = new HttpClient();
        var health = await hmi.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{_hmiPort}/health");
        return health.GetProperty("project").GetString();
    }

    /// <summary>Waits until the Runtime's /health serves <paramref name="projectId"/>; returns its process id.</summary>
    private async Task<int> WaitForHmiAsync(string projectId)
    {
        using var hmi = new HttpClient();
        // Polls /health every 200 ms up to 150 times, about 30 seconds, over plain http, ignoring
        // connection errors while the Runtime restarts.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                var health = await hmi.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{_hmiPort}/health");
                if (health.GetProperty("project").GetString() == projectId)
                    return health.GetProperty("processId").GetInt32();
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(200);
        }
        throw new TimeoutException($"The Runtime did not serve '{projectId}'.");
    }

    /// <summary>The Runtime program: beside the tests when they reference it, else in its own build output.</summary>
    private static string RuntimePath()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "DrareTor.Runtime.dll");
        if (File.Exists(beside))
            return beside;
        // Otherwise the test output folder, such as bin/<configuration>/<framework>, is looked up
        // under 014_DrareTorRuntime in each ancestor folder, nearest first.
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var relative = Path.Combine("bin", output.Parent!.Name, output.Name, "DrareTor.Runtime.dll");
        for (var directory = output; directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "014_DrareTorRuntime", relative);
            if (File.Exists(candidate))
                return candidate;
        }
        // With no match, the path beside the tests is returned even though no file is there.
        return beside;
    }

    private async Task<string> WritePackageAsync(string projectId)
    {
        var path = Path.Combine(_directory, projectId + ".metapkg");
        // A package with no screens, empty tag and variable lists and a viewer page titled with
        // the project id; that project id is what /health later reports.
        var manifest = new RuntimePackageManifest("1.0", "1", projectId, "Line " + projectId, "", [], "tags.json", "viewer/index.html", "",
            [], [], "hmi-variables.json", null, null, []);
        await new RuntimePackageWriter().WriteAsync(path, manifest, new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["tags.json"] = "[]"u8.ToArray(),
            ["hmi-variables.json"] = "[]"u8.ToArray(),
            ["viewer/index.html"] = Encoding.UTF8.GetBytes("<!doctype html><title>" + projectId + "</title>")
        });
        return path;
    }

    private static async Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string path, string token, object? body = null)
    {
        // Every management call carries the token as a Bearer header, and a body is sent as JSON
        // only when one is given.
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        return await client.SendAsync(request);
    }

    private static async Task<JsonElement> ReadJson(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; the listener is released when the method
        // returns, leaving the caller to bind that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
