/*
 * Runs the runtime end to end over HTTP against a package compiled for each test. InitializeAsync
 * copies the tank demo sample into a temporary directory, adds a Start button with a Click event
 * and an SVG asset, and compiles the result. Most tests then call StartAsync to host the runtime
 * in process on a loopback port, and SignInAsync to hold a cookie session and set the CSRF header.
 * One test launches the runtime as a child dotnet process instead. DisposeAsync stops any host and
 * deletes the directory. StartAsync must run before any helper that uses the HTTP client.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectPackaging;
using DrareTor.Runtime;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DrareTor.Tests;

/// <summary>The HMI runtime on a package compiled from the sample (plus an asset and a button event), on 127.0.0.1.</summary>
public sealed class RuntimeTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory, package,
    /// data directory and host.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("draretor-runtime-").FullName;
    private RuntimeApplication? _runtime;
    private HttpClient _http = null!;
    private string _packagePath = null!;

    public async Task InitializeAsync()
    {
        string project = TankDemoSample.CopyTo(_root);
        string screen = Path.Combine(project, "screens", "main.xml");
        // Inserts a button before the closing Screen tag. Its command and its Click event both
        // target pump.run, which the screen-action test later finds by node id "start" and event
        // "Click".
        File.WriteAllText(screen, File.ReadAllText(screen).Replace("</Screen>",
            "<Button id=\"start\" x=\"320\" y=\"260\" width=\"200\" height=\"60\" text=\"Start\" command=\"pump.run\"><Events><Event type=\"Click\">" +
            "<Group id=\"g1\"><Action id=\"a1\" type=\"SetValue\" target=\"pump.run\" value=\"true\" /></Group></Event></Events></Button></Screen>"));
        string projectFile = Path.Combine(project, "project.xml");
        // Turns the self-closing project element into one that holds an Assets list.
        // string.Replace rewrites every "/>" in the file, so this needs the project element to be
        // the file's only self-closing tag.
        File.WriteAllText(projectFile, File.ReadAllText(projectFile).Replace(
            "/>", "><Assets><Asset id=\"logo\" kind=\"Svg\" relativePath=\"logo.svg\" /></Assets></Project>"));
        // The asset's relativePath points at this file, which the manifest test fetches as
        // /api/assets/logo.
        File.WriteAllText(Path.Combine(project, "logo.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"4\" height=\"4\" /></svg>");
        _packagePath = Path.Combine(_root, "tank.metapkg");
        ProjectCompileResult built = await new ProjectCompiler.ProjectCompiler().CompileAsync(project, _packagePath);
        // The compiler's diagnostics become the failure message, so a broken edit above shows why
        // it failed.
        Assert.True(built.IsSuccess, string.Join(Environment.NewLine, built.Diagnostics));
    }

    public async Task DisposeAsync()
    {
        // _http is still null when a test never called StartAsync, hence the null-conditional
        // call.
        _http?.Dispose();
        if (_runtime is not null)
        {
            await _runtime.Application.StopAsync();
            await _runtime.Application.DisposeAsync();
        }

        // This runs after the host has stopped, because the host's data directory lives under
        // _root.
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>Starts the host in process as Program does, on an ephemeral loopback port.</summary>
    private async Task StartAsync()
    {
        // The package is read here for the host, and its path is also passed in the options. A
        // failed read leaves Package null, which the null-forgiving operator does not guard.
        RuntimePackage package = (await new RuntimePackageReader().ReadAsync(_packagePath)).Package!;
        // Port 0 in both the options and UseUrls makes the OS choose a free port, so parallel
        // hosts do not collide.
        _runtime = await RuntimeHost.CreateApplicationAsync(
            new RuntimeOptions { PackagePath = _packagePath, Urls = "http://127.0.0.1:0", DataDirectory = Path.Combine(_root, "data") },
            package,
            builder => builder.WebHost.UseUrls("http://127.0.0.1:0"));
        await _runtime.Application.StartAsync();
        // Because port 0 is bound only at start, the real address must be read back from the
        // server after StartAsync. Single expects exactly one bound URL.
        string address = _runtime.Application.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        // The cookie container keeps the session cookie between calls. Turning off redirects lets
        // the console-link test see the raw 302.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(address)
        };
    }

    private Task<HttpResponseMessage> LoginAsync(string user, string password) =>
        _http.PostAsJsonAsync("/api/auth/login", new { userName = user, password });

    /// <summary>Signs in through the cookie flow and sends the CSRF header a browser page sends.</summary>
    private async Task SignInAsync(string user = "administrator", string? password = null)
    {
        // Without an explicit password this signs in as the bootstrap administrator, whose
        // password the host generated on first start.
        HttpResponseMessage response = await LoginAsync(user, password ?? _runtime!.Bootstrap.Password!);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        JsonElement session = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Add appends instead of replacing, so the old token is removed first. A second sign-in as
        // another user would otherwise send two CSRF values.
        _http.DefaultRequestHeaders.Remove("X-DrareTor-CSRF");
        _http.DefaultRequestHeaders.Add("X-DrareTor-CSRF", session.GetProperty("csrfToken").GetString());
    }

    private async Task<JsonElement> GetJsonAsync(string path)
    {
        HttpResponseMessage response = await _http.GetAsync(path);
        // The failure message carries the path, the status and the body.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Single throws when the id matches no item or several. /api/tags lists items by "tagId",
    /// while the values, screen and alarm lists use "id".
    /// </summary>
    private static JsonElement Tag(JsonElement list, string id, string idProperty = "tagId") =>
        list.EnumerateArray().Single(item => item.GetProperty(idProperty).GetString() == id);

    [Fact]
    public async Task TheProgramServesThePackageAndStopsOnTheSupervisorsRequest()
    {
        // Binding to port 0 reserves a free port number. Leaving the using block frees it so the
        // child process can bind it.
        int port;
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The runtime DLL is started from the test output directory, with its own data directory
        // separate from the in-process tests.
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "DrareTor.Runtime.dll"), "--package", _packagePath,
                     "--urls", $"http://127.0.0.1:{port}", "--data", Path.Combine(_root, "program-data") })
        {
            start.ArgumentList.Add(argument);
        }

        // The child reads the supervisor token from this environment variable and checks it as the
        // bearer secret on the internal shutdown endpoint.
        start.Environment[RuntimeInternalControl.TokenVariable] = "supervisor-token";
        using Process process = Process.Start(start)!;
        try
        {
            // The first line of standard output names the bootstrap credentials file inside the
            // data directory. The wait is capped at 60 seconds so a hung child fails the test
            // instead of blocking it.
            string? line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Contains(Path.Combine(_root, "program-data", "security", "bootstrap-admin.txt"), line);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            JsonElement health = default;
            // Polls /health up to 100 times, 100 ms apart, which gives about 10 seconds. A default
            // JsonElement is Undefined, so the loop ends at the first successful response.
            for (int attempt = 0; attempt < 100 && health.ValueKind == JsonValueKind.Undefined; attempt++)
            {
                try { health = await http.GetFromJsonAsync<JsonElement>("/health"); }
                catch (HttpRequestException) { await Task.Delay(100); }
            }

            Assert.Equal("tank-demo", health.GetProperty("project").GetString());
            // The shutdown endpoint refuses an unauthenticated request, then accepts the bearer
            // token with 202, and the process exits with code 0.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/api/internal/shutdown", null)).StatusCode);
            http.DefaultRequestHeaders.Authorization = new("Bearer", "supervisor-token");
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync("/api/internal/shutdown", null)).StatusCode);
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, process.ExitCode);
        }
        finally
        {
            // Kills the process when an assertion failed before shutdown, so no runtime outlives
            // the test.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
    }

    [Fact]
    public async Task TheViewerHealthManifestAndAnAssetAreServed()
    {
        await StartAsync();

        Assert.Equal("Healthy", (await GetJsonAsync("/health")).GetProperty("status").GetString());
        string viewer = await _http.GetStringAsync("/");
        // The viewer page is served without sign-in and refers to the value stream endpoint, while
        // the manifest needs a session.
        Assert.Contains("/api/online/values/stream", viewer);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/manifest")).StatusCode);
        await SignInAsync();
        Assert.Equal("main", (await GetJsonAsync("/api/manifest")).GetProperty("defaultScreenId").GetString());
        HttpResponseMessage asset = await _http.GetAsync("/api/assets/logo");
        // The SVG asset registered in InitializeAsync comes back with the SVG media type.
        Assert.Equal("image/svg+xml", asset.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task TheBootstrapAdministratorSignsInAndOut()
    {
        await StartAsync();

        await SignInAsync();
        JsonElement me = await GetJsonAsync("/api/auth/me");
        Assert.Equal("administrator", me.GetProperty("user").GetString());
        // The bootstrap administrator holds Runtime.ManageUsers.
        Assert.Contains("Runtime.ManageUsers", me.GetProperty("permissions").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync("/api/auth/logout", null)).StatusCode);
        // After logout the same cookie no longer authenticates.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAndRepeatedFailuresLockTheAccount()
    {
        await StartAsync();

        HttpResponseMessage wrong = await LoginAsync("administrator", "not-the-password");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("Rejected", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        // The first wrong attempt plus four more in this loop make five failures in all. After
        // that even the correct password gets "Locked" instead of a session.
        for (int attempt = 1; attempt < 5; attempt++)
        {
            await LoginAsync("administrator", "not-the-password");
        }

        HttpResponseMessage locked = await LoginAsync("administrator", _runtime!.Bootstrap.Password!);
        Assert.Equal("Locked", (await locked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task AnOperatorCreatedByTheAdministratorCanReadButNotManageUsers()
    {
        await StartAsync();
        await SignInAsync();

        // The administrator's session carries the CSRF header that this POST needs.
        HttpResponseMessage created = await _http.PostAsJsonAsync("/api/security/users",
            new { userName = "operator1", password = "operator-password-1", roles = new[] { "operator" } });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // Signing in again replaces both the cookie and the CSRF header with the operator's.
        await SignInAsync("operator1", "operator-password-1");

        // The sample defines two tags, tank.level and pump.run. Both are visible to the operator
        // role, which is still refused user management.
        Assert.Equal(2, (await GetJsonAsync("/api/tags")).GetArrayLength());
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.GetAsync("/api/security/users")).StatusCode);
    }

    [Fact]
    public async Task SimulatorValuesAreReadStreamedAndAnAuditedCommandWritesOne()
    {
        await StartAsync();
        await SignInAsync();

        // The sample's simulator holds tank.level at 42, seen as a number on /api/tags and as the
        // string "42" on the values list.
        Assert.Equal(42, Tag(await GetJsonAsync("/api/tags"), "tank.level").GetProperty("value").GetDouble());
        HttpResponseMessage values = await _http.GetAsync("/api/online/values");
        Assert.True(values.Headers.Contains("X-DrareTor-Value-Sequence"));
        Assert.Equal("42", Tag(await values.Content.ReadFromJsonAsync<JsonElement>(), "tank.level", "id").GetProperty("displayValue").GetString());
        using (var stream = new StreamReader(await _http.GetStreamAsync("/api/online/values/stream")))
        {
            string? line;
            // Skips stream lines until one mentions tank.level. If the stream ends first, line is
            // null and the assertion below fails.
            while ((line = await stream.ReadLineAsync()) is not null && !line.Contains("\"tank.level\""))
            {
            }

            Assert.Contains("\"displayValue\":\"42\"", line);
        }

        HttpResponseMessage command = await _http.PostAsJsonAsync("/api/commands/pump.run", new { value = true });
        Assert.Equal(HttpStatusCode.OK, command.StatusCode);
        // The command response returns an operationId, which is then used to filter the audit log
        // down to this write.
        string operationId = (await command.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("operationId").GetString()!;
        Assert.True(Tag(await GetJsonAsync("/api/tags"), "pump.run").GetProperty("value").GetBoolean());
        JsonElement audit = await GetJsonAsync($"/api/audit/operations?operationId={operationId}");
        // The audited entry records the signed-in administrator as the actor and the command as
        // Confirmed.
        Assert.Contains(audit.EnumerateArray(), item => item.GetProperty("status").GetString() == "Confirmed" &&
            item.GetProperty("actorName").GetString() == "administrator");
    }

    [Fact]
    public async Task ACookieSessionMutationWithoutTheCsrfHeaderIsRefused()
    {
        await StartAsync();
        await SignInAsync();
        // The cookie session stays valid, so only the missing header can explain the refusal
        // below.
        _http.DefaultRequestHeaders.Remove("X-DrareTor-CSRF");

        HttpResponseMessage command = await _http.PostAsJsonAsync("/api/commands/pump.run", new { value = true });

        Assert.Equal(HttpStatusCode.Forbidden, command.StatusCode);
        // GET requests still pass without the header, and they show that pump.run was not written.
        Assert.False(Tag(await GetJsonAsync("/api/tags"), "pump.run").GetProperty("value").GetBoolean());
    }

    [Fact]
    public async Task AForceOverridesTheValueUntilReleased()
    {
        await StartAsync();
        await SignInAsync();

        // Forcing tank.level to 95 overrides the simulated 42 and sets isForced. Releasing the
        // force with DELETE brings back 42.
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsJsonAsync("/api/forces/tank.level", new { value = 95 })).StatusCode);
        JsonElement forced = Tag(await GetJsonAsync("/api/tags"), "tank.level");
        Assert.Equal(95, forced.GetProperty("value").GetDouble());
        Assert.True(forced.GetProperty("isForced").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await _http.DeleteAsync("/api/forces/tank.level")).StatusCode);
        Assert.Equal(42, Tag(await GetJsonAsync("/api/tags"), "tank.level").GetProperty("value").GetDouble());
    }

    [Fact]
    public async Task AScreenCarriesLiveValuesAndAButtonEventRunsItsAction()
    {
        await StartAsync();
        await SignInAsync();

        JsonElement scene = await GetJsonAsync("/api/screens/main");
        // The screen's "level" node carries the live display value of its bound tag.
        Assert.Equal("42", Tag(scene.GetProperty("nodes"), "level", "id").GetProperty("displayValue").GetString());
        // Runs the Click event of the injected "start" button. Its SetValue action writes true to
        // pump.run.
        HttpResponseMessage action = await _http.PostAsJsonAsync("/api/actions/execute",
            new { screenId = "main", nodeId = "start", eventId = "Click" });
        Assert.Equal(HttpStatusCode.OK, action.StatusCode);
        Assert.True(Tag(await GetJsonAsync("/api/tags"), "pump.run").GetProperty("value").GetBoolean());
    }

    [Fact]
    public async Task AnAlarmIsAcknowledgedOnceAndTheExcursionIsInTheHistory()
    {
        await StartAsync();
        await SignInAsync();
        // Forcing 95 is what raises tank.level:High, so the alarm must be read after this call.
        await _http.PostAsJsonAsync("/api/forces/tank.level", new { value = 95 });

        JsonElement alarm = Tag(await GetJsonAsync("/api/alarms?activeOnly=true"), "tank.level:High", "id");
        Assert.False(alarm.GetProperty("isAcknowledged").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync("/api/alarms/tank.level:High/ack", null)).StatusCode);
        // A second acknowledgement gets 409, and an alarm that is not active gets 404.
        Assert.Equal(HttpStatusCode.Conflict, (await _http.PostAsync("/api/alarms/tank.level:High/ack", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsync("/api/alarms/tank.level:Low/ack", null)).StatusCode);
        JsonElement history = default;
        // The historian records values in the background, so this polls up to 50 times, 100 ms
        // apart. The value is compared as the string "95".
        for (int attempt = 0; attempt < 50; attempt++)
        {
            history = await GetJsonAsync("/api/history/tank.level");
            if (history.EnumerateArray().Any(item => item.GetProperty("value").GetString() == "95"))
            {
                break;
            }

            await Task.Delay(100);
        }

        Assert.Contains(history.EnumerateArray(), item => item.GetProperty("value").GetString() == "95");
    }

    [Fact]
    public async Task DiagnosticsReportTheStartedDriversAndProtocols()
    {
        await StartAsync();
        await SignInAsync();

        JsonElement runtime = await GetJsonAsync("/api/diagnostics/runtime");
        Assert.Equal("tank-demo", runtime.GetProperty("project").GetString());
        // Every driver listed by the coordinator must report Started.
        Assert.All(runtime.GetProperty("coordinator").GetProperty("drivers").EnumerateArray(),
            driver => Assert.Equal("Started", driver.GetProperty("state").GetString()));
        Assert.Equal(JsonValueKind.Array, (await GetJsonAsync("/api/diagnostics/protocols")).ValueKind);
        Assert.NotEmpty(runtime.GetProperty("protocols").EnumerateArray());

        HttpResponseMessage created = await _http.PostAsJsonAsync("/api/security/users",
            new { userName = "tag-engineer", password = "correct-horse-battery", roles = new[] { "viewer" }, permissions = "Runtime.ManageTags" });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        await SignInAsync("tag-engineer", "correct-horse-battery");
        // With that user's permissions, the protocols list in the runtime diagnostics comes back
        // empty, while the administrator's list above is not empty.
        Assert.Empty((await GetJsonAsync("/api/diagnostics/runtime")).GetProperty("protocols").EnumerateArray());
    }

    [Fact]
    public async Task AConsoleLinkFromTheControlTokenRedeemsOnceIntoASession()
    {
        // The in-process host reads the control token from the environment while it starts. The
        // variable is process-wide, so it is cleared straight after.
        Environment.SetEnvironmentVariable(RuntimeInternalControl.TokenVariable, "control-token");
        try
        {
            await StartAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable(RuntimeInternalControl.TokenVariable, null);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/console-link")
        {
            Content = JsonContent.Create(new { permissions = "Runtime.View" })
        };
        // The control token authorizes issuing a console link scoped to Runtime.View, and the
        // response returns the link's path.
        request.Headers.Authorization = new("Bearer", "control-token");
        JsonElement link = await (await _http.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();
        string path = link.GetProperty("path").GetString()!;

        // Following the link answers with a redirect and sets the session cookie, which is why
        // redirects are off.
        Assert.Equal(HttpStatusCode.Redirect, (await _http.GetAsync(path)).StatusCode);
        JsonElement me = await GetJsonAsync("/api/auth/me");
        // The session holds exactly the scope the link asked for, so audit access is refused.
        Assert.Equal(["Runtime.View"], me.GetProperty("permissions").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.GetAsync("/api/audit/operations")).StatusCode);
        // The console session's CSRF token comes from /api/auth/me, because no login response
        // supplied one.
        _http.DefaultRequestHeaders.Add("X-DrareTor-CSRF", me.GetProperty("csrfToken").GetString());
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync("/api/auth/logout", null)).StatusCode);
        // Opening the same link again after logout does not restore a session, since a link
        // redeems only once.
        await _http.GetAsync(path);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/auth/me")).StatusCode);
    }
}
