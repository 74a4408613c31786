/*
 * Every operation except host-key inspection goes through OpenAsync, which insists on a pinned
 * fingerprint, and then through DetectAsync, whose answer picks the PowerShell or bash variant of
 * each script. A remote step is a preamble that binds the target's directory, service, package,
 * token and URLs as quoted variables, followed by the step's own script, and the whole text is
 * sent base64-encoded. InstallOrUpdateEngineAsync keeps a fixed order: checks, package and token
 * upload, hash comparison, staging, extraction, the engine switch with rollback on failure, then
 * commit. RunStepAsync records each result and turns a failing exit status into
 * RuntimeSshCommandException, which ends the sequence.
 */
using System.Security.Cryptography;
using System.Text;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>
/// Prepares a runtime node over SSH: reads and pins its host key, probes its platform, uploads an engine
/// bundle (<c>engine-release.json</c>, <c>agent/</c>, <c>runtime/</c>), installs the Runtime Agent as a
/// systemd unit (Linux) or a Windows service (PowerShell), hands it a management token and checks that it
/// answers. Every remote step is one <see cref="RuntimeBootstrapCommandPlan"/>; a step that fails after the
/// engine switch rolls the previous engine back.
/// </summary>
public sealed class RuntimeSshBootstrapService
{
    /// <summary>The legacy stand-alone Runtime service an older installation registered.</summary>
    public const string LegacyServiceName = "draretor-runtime";

    /// <summary>
    /// Per-target credential store keyed by the target's CredentialReference. It supplies the SSH
    /// password or key and holds the management token.
    /// </summary>
    private readonly IRuntimeSecretStore _secrets;
    /// <summary>
    /// Creates one transport per operation. Each public method disposes the transport it opened
    /// before returning or throwing.
    /// </summary>
    private readonly IRuntimeSshTransportFactory _factory;
    /// <summary>
    /// Connect and operation timeouts handed to every transport through Settings.
    /// </summary>
    private readonly RuntimeSshServiceOptions _options;

    public RuntimeSshBootstrapService(
        IRuntimeSecretStore secrets,
        IRuntimeSshTransportFactory? factory = null,
        RuntimeSshServiceOptions? options = null)
    {
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        // Without a factory, a SshNetRuntimeTransportFactory creates the transports.
        _factory = factory ?? new SshNetRuntimeTransportFactory();
        // Null options fall back to a default instance before Validate() runs, so the field always
        // holds Validate()'s result.
        _options = (options ?? new RuntimeSshServiceOptions()).Validate();
    }

    /// <summary>Reads the node's host key without authenticating, so the user can compare and pin it.</summary>
    public async Task<RuntimeSshHostKeyInfo> InspectHostKeyAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Host-key capture mode with no secret: password, key path and passphrase are all null,
        // and a fingerprint is passed only if one is already pinned.
        using var transport = _factory.Create(Settings(target, null, captureHostKeyOnly: true));
        // The key info that ConnectAsync returns is handed back directly; the using disposes the
        // transport afterwards.
        return await transport.ConnectAsync(cancellationToken);
    }

    /// <summary>Connects with the pinned host key and the saved credentials; changes nothing.</summary>
    public async Task<RuntimeSshHostKeyInfo> TestConnectionAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
    {
        // OpenAsync has already checked the pinned key and logged in. DetectAsync then proves that
        // commands actually run, so an account that answers neither platform check fails here with
        // InvalidDataException.
        var (transport, hostKey) = await OpenAsync(target, cancellationToken);
        using (transport)
        {
            await DetectAsync(transport, cancellationToken);
            return hostKey;
        }
    }

    /// <summary>Reads the node's platform, rights and installed engine. Changes nothing on the node.</summary>
    public async Task<RemoteNodeProbe> ProbeNodeAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
    {
        var (transport, _) = await OpenAsync(target, cancellationToken);
        using (transport)
        {
            var os = await DetectAsync(transport, cancellationToken);
            // The probe needs no package or token, so the preamble binds PKG and TOK (or $Pkg and
            // $Tok) to empty strings.
            var context = new ScriptContext(target, os, string.Empty, string.Empty);
            // On Linux this runs without sudo. The probe script itself tests for root or
            // passwordless sudo and reports the answer as elevated.
            var result = await transport.RunAsync(
                os == RuntimeTargetOperatingSystem.Windows
                    ? PowerShellCommand(WindowsPreamble(context) + WindowsProbeScript)
                    : BashCommand(LinuxPreamble(context) + LinuxProbeScript, elevate: false),
                cancellationToken);
            // The message carries the trimmed standard error, or the exit status when standard
            // error is blank.
            if (!result.Success)
                throw new InvalidDataException("The platform probe failed on the node: " + (result.StandardError.Trim() is { Length: > 0 } error ? error : "exit code " + result.ExitStatus));
            // Parse reads the DRARETOR-PLATFORM line that either probe script prints on standard
            // output.
            return RemotePlatformProbe.Parse(result.StandardOutput);
        }
    }

    /// <summary>Starts the installed Runtime Agent service.</summary>
    public async Task StartAgentServiceAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
    {
        var (transport, _) = await OpenAsync(target, cancellationToken);
        using (transport)
        {
            // Only start and verify run, each collecting into a throwaway list. The verify script
            // tries up to 30 times with a one-second sleep between tries, so an Agent that never
            // answers fails this call after that loop.
            var os = await DetectAsync(transport, cancellationToken);
            var context = new ScriptContext(target, os, string.Empty, string.Empty);
            await RunStepAsync(transport, Plan(RuntimeBootstrapAction.StartService, os, context), [], cancellationToken);
            await RunStepAsync(transport, Plan(RuntimeBootstrapAction.VerifyServiceRunning, os, context), [], cancellationToken);
        }
    }

    /// <summary>
    /// Uploads <paramref name="archivePath"/>, checks its SHA-256 on the node, installs or updates the Runtime
    /// Agent service from it and verifies that the Agent answers.
    /// </summary>
    public async Task<RuntimeEngineInstallResult> InstallOrUpdateEngineAsync(
        RuntimeTargetDefinition target,
        string archivePath,
        IProgress<RuntimeSshTransferProgress>? progress = null,
        CancellationToken cancellationToken = default,
        IProgress<RuntimeBootstrapPhase>? phases = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A relative archivePath resolves against the process's current directory.
        var archive = new FileInfo(archivePath);
        // The package must exist locally before anything is sent to the node.
        if (!archive.Exists)
            throw new FileNotFoundException("The Runtime package was not found.", archive.FullName);

        // The token is settled in the secret store before connecting. For a target without a
        // CredentialReference, this also assigns one, and that reference is the one OpenAsync
        // reads next.
        var token = await EnsureManagementTokenAsync(target, cancellationToken);
        var (transport, hostKey) = await OpenAsync(target, cancellationToken);
        using (transport)
        {
            var os = await DetectAsync(transport, cancellationToken);
            // Collects the result of every step, including a failing one, and is returned in the
            // install result. The uploads and the hash check are not added to it.
            var steps = new List<RuntimeSshCommandResult>();
            // The checks run before anything is uploaded, so the preamble binds empty package and
            // token paths.
            var check = new ScriptContext(target, os, string.Empty, string.Empty);

            // A node with the legacy unit (exit 49), an unreadable systemd directory (exit 50) or
            // missing tools fails here, before anything is written to it.
            await RunStepAsync(transport, Plan(RuntimeBootstrapAction.EnsureNoLegacyRuntime, os, check), steps, cancellationToken);
            await RunStepAsync(transport, Plan(RuntimeBootstrapAction.EnsurePrerequisites, os, check), steps, cancellationToken);

            phases?.Report(RuntimeBootstrapPhase.Uploading);
            // A Guid in "N" format gives 32 hex digits, so repeated installs never reuse an upload
            // name. The .zip and .token files share this name.
            var name = "draretor-engine-" + Guid.NewGuid().ToString("N");
            string remotePackage;
            await using (var stream = archive.OpenRead())
            {
                // UploadAsync returns the remote path, which becomes PKG or $Pkg in every later
                // script. The transport's byte count is paired with the archive length to report
                // progress as bytes out of the total.
                remotePackage = await transport.UploadAsync(
                    stream,
                    name + ".zip",
                    progress is null ? null : new Progress<long>(bytes => progress.Report(new RuntimeSshTransferProgress(bytes, archive.Length))),
                    cancellationToken);
            }

            string remoteToken;
            // The token travels as an uploaded file. The scripts see only its remote path in TOK
            // or $Tok, never the token text.
            using (var tokenStream = new MemoryStream(Encoding.ASCII.GetBytes(token)))
            {
                remoteToken = await transport.UploadAsync(tokenStream, name + ".token", null, cancellationToken);
            }

            // From here on, the steps use the real remote package and token paths.
            var context = new ScriptContext(target, os, remotePackage, remoteToken);
            phases?.Report(RuntimeBootstrapPhase.Verifying);
            progress?.Report(new RuntimeSshTransferProgress(archive.Length, archive.Length, RuntimeSshTransferPhase.VerifyHash));
            // The hash is compared before the install directory is touched, so a truncated or
            // altered upload stops the install while the current engine is unchanged.
            await VerifyUploadAsync(transport, os, context, archive, cancellationToken);

            phases?.Report(RuntimeBootstrapPhase.PreparingStagingDirectory);
            progress?.Report(new RuntimeSshTransferProgress(archive.Length, archive.Length, RuntimeSshTransferPhase.PrepareInstaller));
            // If an earlier run moved engine to engine.previous and stopped before a new engine
            // arrived, this moves the old engine back before staging begins.
            await RunStepAsync(transport, Plan(RuntimeBootstrapAction.RecoverInterruptedSwitch, os, context), steps, cancellationToken);
            // Exit codes 51, 52 and 53 mark the directory, cleanup and creation failures in turn.
            await RunStepAsync(transport, Plan(RuntimeBootstrapAction.PrepareStagingDirectory, os, context), steps, cancellationToken);

            phases?.Report(RuntimeBootstrapPhase.Installing);
            // Each step must succeed in this order. The running service is stopped only at the
            // last one, so a bad archive or token step leaves it running.
            foreach (var action in new[]
                     {
                         RuntimeBootstrapAction.ExtractPackage, RuntimeBootstrapAction.MakeExecutables,
                         RuntimeBootstrapAction.SecureManagementToken, RuntimeBootstrapAction.RemoveManagementTokenUpload,
                         RuntimeBootstrapAction.StopServiceIfPresent
                     })
            {
                await RunStepAsync(transport, Plan(action, os, context), steps, cancellationToken);
            }

            progress?.Report(new RuntimeSshTransferProgress(archive.Length, archive.Length, RuntimeSshTransferPhase.ActivateInstaller));
            // PromoteEngine runs outside the try below, so its own failure surfaces as
            // RuntimeSshCommandException without the rollback steps.
            await RunStepAsync(transport, Plan(RuntimeBootstrapAction.PromoteEngine, os, context), steps, cancellationToken);
            try
            {
                phases?.Report(RuntimeBootstrapPhase.RegisteringService);
                await RunStepAsync(transport, Plan(RuntimeBootstrapAction.RegisterService, os, context), steps, cancellationToken);
                phases?.Report(RuntimeBootstrapPhase.Starting);
                await RunStepAsync(transport, Plan(RuntimeBootstrapAction.StartService, os, context), steps, cancellationToken);
                phases?.Report(RuntimeBootstrapPhase.VerifyingAgent);
                await RunStepAsync(transport, Plan(RuntimeBootstrapAction.VerifyServiceRunning, os, context), steps, cancellationToken);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // Kept apart so that the original failure stays the primary error and the rollback
                // error is only attached to it.
                Exception? rollbackFailure = null;
                try
                {
                    // Rollback uses CancellationToken.None, so a cancellation of the caller's
                    // token does not interrupt it. A cancelled install, however, skips the
                    // rollback entirely, because the catch filter excludes
                    // OperationCanceledException.
                    await RunStepAsync(transport, Plan(RuntimeBootstrapAction.RollbackEngine, os, context), steps, CancellationToken.None);
                    // Starts whatever engine is now in place if the unit or service exists. On a
                    // first install there is no engine.previous, so RollbackEngine leaves the new
                    // engine in place and this starts it again.
                    await RunStepAsync(transport, Plan(RuntimeBootstrapAction.StartServiceIfPresent, os, context), steps, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    rollbackFailure = exception;
                }

                // Passes true and whether both rollback steps succeeded, keeping the rollback
                // exception beside the original failure.
                throw new RuntimeEngineInstallException(true, rollbackFailure is null, failure, rollbackFailure);
            }

            try
            {
                // Commit deletes engine.previous, staging and the uploaded package. After it, no
                // rollback is possible.
                await RunStepAsync(transport, Plan(RuntimeBootstrapAction.CommitEngine, os, context), steps, cancellationToken);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // A failed commit is reported with commitOutcomeUnknown, since the deletions may
                // have partly run before the error.
                throw new RuntimeEngineInstallException(false, false, failure, commitOutcomeUnknown: true);
            }

            phases?.Report(RuntimeBootstrapPhase.Completed);
            progress?.Report(new RuntimeSshTransferProgress(archive.Length, archive.Length, RuntimeSshTransferPhase.Complete));
            // The result returns the remote package path even though the commit step has deleted
            // that file.
            return new RuntimeEngineInstallResult(remotePackage, archive.Length, hostKey, steps);
        }
    }

    /// <summary>The remote command of one step, for the node's operating system.</summary>
    private static RuntimeBootstrapCommandPlan Plan(RuntimeBootstrapAction action, RuntimeTargetOperatingSystem os, ScriptContext context)
        => os == RuntimeTargetOperatingSystem.Windows
            ? new(action, os, PowerShellCommand(WindowsPreamble(context) + WindowsStep(action)), context.Package)
            : new(action, os, BashCommand(LinuxPreamble(context) + LinuxStep(action), elevate: true), context.Package);

    private async Task<(IRuntimeSshTransport Transport, RuntimeSshHostKeyInfo HostKey)> OpenAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The check comes before any secret is read, so no credential is sent to a host without a
        // pinned fingerprint.
        if (string.IsNullOrWhiteSpace(target.SshHostKeyFingerprint))
            throw new RuntimeSshHostKeyRequiredException();
        // With no reference, the transport gets no password or key at all.
        var secret = string.IsNullOrWhiteSpace(target.CredentialReference)
            ? null
            : await _secrets.ReadAsync(target.CredentialReference, cancellationToken);
        var transport = _factory.Create(Settings(target, secret, captureHostKeyOnly: false));
        try
        {
            return (transport, await transport.ConnectAsync(cancellationToken));
        }
        catch
        {
            // The caller never receives a transport whose connection failed, so it is disposed
            // here before the error propagates.
            transport.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A blank fingerprint becomes null; the timeouts come from the validated options.
    /// </summary>
    private RuntimeSshConnectionSettings Settings(RuntimeTargetDefinition target, RuntimeCredentialSecret? secret, bool captureHostKeyOnly)
        => new(
            target.Host,
            target.SshPort,
            target.SshUser,
            secret?.SshPassword,
            secret?.SshPrivateKeyPath,
            secret?.SshPrivateKeyPassphrase,
            string.IsNullOrWhiteSpace(target.SshHostKeyFingerprint) ? null : target.SshHostKeyFingerprint,
            captureHostKeyOnly,
            _options.ConnectTimeout,
            _options.OperationTimeout);

    /// <summary>Keeps the saved management token, or creates one and saves it before it is sent to the node.</summary>
    private async Task<string> EnsureManagementTokenAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(target.CredentialReference))
            target.CredentialReference = _secrets.CreateReference();
        // A reference with nothing stored yet yields an empty secret to extend.
        var current = await _secrets.ReadAsync(target.CredentialReference, cancellationToken) ?? new RuntimeCredentialSecret();
        // A saved token of at least 32 characters is reused, so reinstalling keeps the same token;
        // a shorter or missing one is replaced.
        if (current.ManagementToken is { Length: >= 32 } existing)
            return existing;
        // 32 random bytes give a 64-character lowercase hex token.
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // The with-expression keeps the saved SSH credentials and replaces only the token. The
        // save completes before the token is returned, and so before it can be uploaded.
        await _secrets.SaveAsync(target.CredentialReference, current with { ManagementToken = token }, cancellationToken);
        return token;
    }

    /// <summary>
    /// Tells Windows from a POSIX shell: the first answers PowerShell (from cmd or PowerShell as the SSH shell),
    /// the second <c>uname</c>. Windows is asked first, because a Windows node may have a <c>uname</c> on its path.
    /// </summary>
    private static async Task<RuntimeTargetOperatingSystem> DetectAsync(IRuntimeSshTransport transport, CancellationToken cancellationToken)
    {
        // Success needs both a zero exit status and the marker in standard output; a shell that
        // merely reports an unknown command matches neither.
        var windows = await transport.RunAsync(
            "powershell -NoProfile -NonInteractive -Command \"Write-Output " + RemotePlatformProbe.WindowsMarker + "\"",
            cancellationToken);
        if (windows.Success && windows.StandardOutput.Contains(RemotePlatformProbe.WindowsMarker, StringComparison.Ordinal))
            return RuntimeTargetOperatingSystem.Windows;
        // Because of &&, the marker is echoed only if uname -s succeeds. Any POSIX node that
        // passes is treated as Linux.
        var posix = await transport.RunAsync("uname -s && echo " + RemotePlatformProbe.PosixMarker, cancellationToken);
        if (posix.Success && posix.StandardOutput.Contains(RemotePlatformProbe.PosixMarker, StringComparison.Ordinal))
            return RuntimeTargetOperatingSystem.Linux;
        throw new InvalidDataException(
            "The node answered neither the POSIX (uname) nor the Windows (PowerShell) platform check.");
    }

    private static async Task VerifyUploadAsync(IRuntimeSshTransport transport, RuntimeTargetOperatingSystem os, ScriptContext context, FileInfo archive, CancellationToken cancellationToken)
    {
        string expected;
        await using (var stream = archive.OpenRead())
        {
            // The local hash is taken by reading the file again, separately from the upload
            // stream.
            expected = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
        }

        // sha256sum prints the digest, then the file name; cut keeps the first 64 characters, the
        // hex digest. Get-FileHash prints uppercase hex, so the comparison below ignores case.
        var result = await transport.RunAsync(
            os == RuntimeTargetOperatingSystem.Windows
                ? PowerShellCommand(WindowsPreamble(context) + "(Get-FileHash -Algorithm SHA256 -LiteralPath $Pkg).Hash\n")
                : BashCommand(LinuxPreamble(context) + "sha256sum \"$PKG\" | cut -c1-64\n", elevate: false),
            cancellationToken);
        var actual = result.StandardOutput.Trim();
        // Any nonzero exit or a different digest throws, quoting both hashes and the remote
        // standard error. The outer Trim drops the trailing space when standard error is empty.
        if (!result.Success || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"The uploaded Runtime package does not match on the node (SHA-256 {expected} here, '{actual}' there). {result.StandardError.Trim()}".Trim());
    }

    private static async Task RunStepAsync(IRuntimeSshTransport transport, RuntimeBootstrapCommandPlan plan, List<RuntimeSshCommandResult> steps, CancellationToken cancellationToken)
    {
        var result = await transport.RunAsync(plan.Command, cancellationToken);
        // The result is recorded before the check, so the failing step's output is in the caller's
        // list when the exception is thrown.
        steps.Add(result);
        if (!result.Success)
            throw new RuntimeSshCommandException(plan.Action, result);
    }

    // ── remote commands ────────────────────────────────────────────────────────

    private sealed record ScriptContext(RuntimeTargetDefinition Target, RuntimeTargetOperatingSystem Os, string Package, string Token)
    {
        /// <summary>
        /// The Length &gt; 0 pattern also rejects null, but a whitespace-only directory is used as
        /// given, unlike the service name below.
        /// </summary>
        public string Directory => Target.InstallDirectory is { Length: > 0 } directory
            ? directory
            : Os == RuntimeTargetOperatingSystem.Windows ? @"C:\Program Files\DrareTor Runtime Agent" : "/opt/draretor-runtime-agent";

        /// <summary>
        /// Null, empty or whitespace-only names fall back to DrareTorRuntimeAgent.
        /// </summary>
        public string Service => string.IsNullOrWhiteSpace(Target.ServiceName) ? "DrareTorRuntimeAgent" : Target.ServiceName;

        /// <summary>HTTPS listens on every interface; plain HTTP only on loopback, as the Agent requires.</summary>
        public string ManagementUrls => Target.UseTls
            ? $"https://0.0.0.0:{Target.ManagementPort}"
            : $"http://127.0.0.1:{Target.ManagementPort}";

        /// <summary>
        /// Always loopback, because the verify scripts call it on the node itself. With TLS, those
        /// scripts skip certificate checks: curl -k, and a validation callback that returns true.
        /// </summary>
        public string LiveUrl => $"{(Target.UseTls ? "https" : "http")}://127.0.0.1:{Target.ManagementPort}/api/management/live";

        /// <summary>
        /// The HMI binds every interface whatever UseTls is; only the scheme follows it.
        /// </summary>
        public string HmiUrls => $"{(Target.UseTls ? "https" : "http")}://0.0.0.0:{Target.HmiPort}";
    }

    /// <summary>
    /// The script travels as base64 and is decoded on the node into bash -s, so its quotes,
    /// newlines and dollar signs reach bash unchanged. With elevate, S stays empty for uid 0 and
    /// becomes sudo -n otherwise. sudo -n fails rather than waiting for a password, and the step
    /// then exits nonzero.
    /// </summary>
    private static string BashCommand(string script, bool elevate)
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(script));
        return elevate
            ? $"S=; [ \"$(id -u)\" -eq 0 ] || S='sudo -n'; echo {encoded} | base64 -d | $S bash -s"
            : $"echo {encoded} | base64 -d | bash -s";
    }

    /// <summary>
    /// -EncodedCommand expects base64 of UTF-16LE text, which is why Encoding.Unicode is used.
    /// </summary>
    private static string PowerShellCommand(string script)
        => "powershell -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
           + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    /// <summary>
    /// Wraps the value in single quotes; each embedded quote closes the quote, adds an escaped
    /// quote and reopens. For example, it's becomes 'it'\''s'.
    /// </summary>
    private static string Sh(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// PowerShell single-quoted strings have no escapes except doubling, so it's becomes 'it''s'.
    /// </summary>
    private static string Ps(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Shared by every bash step. set -u turns any unset variable into an error, and every value
    /// goes through Sh, so a path with spaces stays one word. ENABLE is 1 or 0 for the enable test
    /// in RegisterService.
    /// </summary>
    private static string LinuxPreamble(ScriptContext context) =>
        $"""
        set -u
        DIR={Sh(context.Directory)}
        SVC={Sh(context.Service)}
        PKG={Sh(context.Package)}
        TOK={Sh(context.Token)}
        URLS={Sh(context.ManagementUrls)}
        HMI={Sh(context.HmiUrls)}
        LIVE={Sh(context.LiveUrl)}
        ENABLE={(context.Target.AutoStart ? 1 : 0)}
        LEGACY={Sh(LegacyServiceName)}

        """;

    /// <summary>
    /// Shared by every PowerShell step. $ErrorActionPreference = 'Stop' makes a failing cmdlet end
    /// the script instead of running on; progress output is silenced. $Enable becomes $true or
    /// $false, and the other values go through Ps.
    /// </summary>
    private static string WindowsPreamble(ScriptContext context) =>
        $"""
        $ErrorActionPreference = 'Stop'
        $ProgressPreference = 'SilentlyContinue'
        $Dir = {Ps(context.Directory)}
        $Svc = {Ps(context.Service)}
        $Pkg = {Ps(context.Package)}
        $Tok = {Ps(context.Token)}
        $Urls = {Ps(context.ManagementUrls)}
        $Hmi = {Ps(context.HmiUrls)}
        $Live = {Ps(context.LiveUrl)}
        $Enable = ${(context.Target.AutoStart ? "true" : "false")}
        $Legacy = {Ps(LegacyServiceName)}

        """;

    /// <summary>Prints the platform marker line that <see cref="RemotePlatformProbe.Parse"/> reads.</summary>
    private const string LinuxProbeScript =
        """
        j() { printf '%s' "$1" | sed 's/\\/\\\\/g; s/"/\\"/g'; }
        os=$(uname -s | tr 'A-Z' 'a-z')
        arch=$(uname -m)
        host=$(hostname 2>/dev/null || uname -n)
        NAME=Linux; VERSION_ID=
        [ -r /etc/os-release ] && . /etc/os-release
        if [ "$(id -u)" -eq 0 ] || sudo -n true >/dev/null 2>&1; then elevated=true; else elevated=false; fi
        agent=
        if command -v systemctl >/dev/null 2>&1 && [ -f "/etc/systemd/system/$SVC.service" ]; then
          agent=$(systemctl is-active "$SVC.service" 2>/dev/null || true); [ -n "$agent" ] || agent=installed
        fi
        if [ -d "$DIR/engine" ]; then dir=true; else dir=false; fi
        release=
        [ -f "$DIR/engine/engine-release.json" ] && release=$(sed -n 's/.*"releaseId"[[:space:]]*:[[:space:]]*"\([^"]*\)".*/\1/p' "$DIR/engine/engine-release.json" | head -n 1)
        ok=; missing=
        for tool in systemctl unzip sha256sum curl base64; do
          if command -v "$tool" >/dev/null 2>&1; then ok="$ok,$tool"; else missing="$missing,$tool"; fi
        done
        printf 'DRARETOR-PLATFORM {"os":"%s","arch":"%s","host":"%s","display":"%s","version":"%s","elevated":%s,"agentService":"%s","installDirExists":%s,"engineReleaseId":"%s","satisfied":"%s","missing":"%s"}\n' \
          "$(j "$os")" "$(j "$arch")" "$(j "$host")" "$(j "$NAME")" "$(j "$VERSION_ID")" "$elevated" "$(j "$agent")" "$dir" "$(j "$release")" "${ok#,}" "${missing#,}"

        """;

    /// <summary>
    /// Builds the same DRARETOR-PLATFORM line as the Linux probe, with ConvertTo-Json -Compress
    /// producing the JSON. elevated comes from membership of the Administrator role, satisfied
    /// names the running PowerShell version, and missing is PowerShell 5 only when the major
    /// version is below 5.
    /// </summary>
    private const string WindowsProbeScript =
        """
        $os = Get-CimInstance Win32_OperatingSystem
        $identity = [Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()
        $service = Get-Service -Name $Svc -ErrorAction SilentlyContinue
        $release = ''
        $manifest = Join-Path $Dir 'engine\engine-release.json'
        if (Test-Path -LiteralPath $manifest) { $release = (Get-Content -LiteralPath $manifest -Raw | ConvertFrom-Json).releaseId }
        $payload = [ordered]@{
          os = 'windows'; arch = $env:PROCESSOR_ARCHITECTURE; host = $env:COMPUTERNAME; display = $os.Caption; version = $os.Version
          elevated = $identity.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
          agentService = $(if ($service) { [string]$service.Status } else { '' })
          installDirExists = (Test-Path -LiteralPath (Join-Path $Dir 'engine')); engineReleaseId = [string]$release
          satisfied = 'PowerShell ' + $PSVersionTable.PSVersion.ToString(); missing = $(if ($PSVersionTable.PSVersion.Major -lt 5) { 'PowerShell 5' } else { '' })
        }
        Write-Output ('DRARETOR-PLATFORM ' + ($payload | ConvertTo-Json -Compress))

        """;

    /// <summary>The bash of each step (systemd unit for the Agent); exit codes 49-53 carry the outcomes.</summary>
    private static string LinuxStep(RuntimeBootstrapAction action) => action switch
    {
        RuntimeBootstrapAction.EnsureNoLegacyRuntime =>
            """
            [ -r /etc/systemd/system ] || [ ! -e /etc/systemd/system ] || { echo "LEGACY_CHECK_FAILED: /etc/systemd/system cannot be read" >&2; exit 50; }
            for unit in "/etc/systemd/system/$LEGACY.service" "/lib/systemd/system/$LEGACY.service"; do
              [ -e "$unit" ] && { echo "LEGACY_RUNTIME_PRESENT: $unit is installed" >&2; exit 49; }
            done
            exit 0
            """,
        RuntimeBootstrapAction.EnsurePrerequisites =>
            """
            missing=
            for tool in systemctl unzip sha256sum curl; do command -v "$tool" >/dev/null 2>&1 || missing="$missing $tool"; done
            [ -z "$missing" ] || { echo "Missing tools:$missing" >&2; exit 1; }
            """,
        RuntimeBootstrapAction.RecoverInterruptedSwitch =>
            """
            if [ ! -d "$DIR/engine" ] && [ -d "$DIR/engine.previous" ]; then mv "$DIR/engine.previous" "$DIR/engine"; fi
            exit 0
            """,
        RuntimeBootstrapAction.PrepareStagingDirectory =>
            """
            mkdir -p "$DIR" 2>/dev/null && [ -w "$DIR" ] || { echo "STAGING_ACCESS_DENIED: $DIR cannot be created or written" >&2; exit 51; }
            rm -rf "$DIR/staging" || { echo "STAGING_CLEANUP_FAILED: $DIR/staging cannot be removed" >&2; exit 52; }
            mkdir -p "$DIR/staging" "$DIR/data" && chmod 700 "$DIR/data" || { echo "STAGING_PREPARE_FAILED: $DIR/staging cannot be created" >&2; exit 53; }
            """,
        RuntimeBootstrapAction.ExtractPackage =>
            """
            unzip -q -o "$PKG" -d "$DIR/staging/engine"
            [ -f "$DIR/staging/engine/agent/DrareTor.Runtime.Agent" ] || { echo "The package holds no agent/DrareTor.Runtime.Agent" >&2; exit 1; }
            """,
        RuntimeBootstrapAction.MakeExecutables =>
            """
            chmod 755 "$DIR/staging/engine/agent/DrareTor.Runtime.Agent"
            [ ! -f "$DIR/staging/engine/runtime/DrareTor.Runtime" ] || chmod 755 "$DIR/staging/engine/runtime/DrareTor.Runtime"
            """,
        RuntimeBootstrapAction.SecureManagementToken =>
            """
            [ -f "$DIR/data/credentials.json" ] || install -m 600 "$TOK" "$DIR/data/agent.token"
            """,
        RuntimeBootstrapAction.RemoveManagementTokenUpload =>
            """
            rm -f "$TOK"
            """,
        RuntimeBootstrapAction.StopServiceIfPresent =>
            """
            if [ -f "/etc/systemd/system/$SVC.service" ]; then systemctl stop "$SVC.service" || true; fi
            exit 0
            """,
        RuntimeBootstrapAction.PromoteEngine =>
            """
            rm -rf "$DIR/engine.previous"
            if [ -d "$DIR/engine" ]; then mv "$DIR/engine" "$DIR/engine.previous"; fi
            mv "$DIR/staging/engine" "$DIR/engine"
            """,
        RuntimeBootstrapAction.RollbackEngine =>
            """
            if [ -d "$DIR/engine.previous" ]; then rm -rf "$DIR/engine" && mv "$DIR/engine.previous" "$DIR/engine"; fi
            exit 0
            """,
        RuntimeBootstrapAction.RegisterService =>
            """
            cat > "/etc/systemd/system/$SVC.service" <<UNIT
            [Unit]
            Description=DrareTor Runtime Agent ($SVC)
            After=network-online.target
            Wants=network-online.target

            [Service]
            Type=notify
            WorkingDirectory=$DIR/engine/agent
            ExecStart="$DIR/engine/agent/DrareTor.Runtime.Agent" --service --service-name "$SVC" --data "$DIR/data" --runtime "$DIR/engine/runtime/DrareTor.Runtime" --urls "$URLS" --hmi-urls "$HMI"
            Restart=on-failure
            RestartSec=5

            [Install]
            WantedBy=multi-user.target
            UNIT
            systemctl daemon-reload
            if [ "$ENABLE" = 1 ]; then systemctl enable "$SVC.service"; else systemctl disable "$SVC.service" >/dev/null 2>&1 || true; fi
            """,
        RuntimeBootstrapAction.StartService =>
            """
            systemctl start "$SVC.service"
            """,
        RuntimeBootstrapAction.StartServiceIfPresent =>
            """
            if [ -f "/etc/systemd/system/$SVC.service" ] && [ -d "$DIR/engine" ]; then systemctl start "$SVC.service"; fi
            exit 0
            """,
        RuntimeBootstrapAction.RestartService =>
            """
            systemctl restart "$SVC.service"
            """,
        RuntimeBootstrapAction.VerifyServiceRunning =>
            """
            for attempt in $(seq 1 30); do
              if systemctl is-active --quiet "$SVC.service" && curl -fsSk --max-time 3 "$LIVE" >/dev/null 2>&1; then echo "The Runtime Agent answers on $LIVE"; exit 0; fi
              sleep 1
            done
            echo "The Runtime Agent did not answer on $LIVE (service $(systemctl is-active "$SVC.service" 2>&1))" >&2
            exit 1
            """,
        RuntimeBootstrapAction.CommitEngine =>
            """
            rm -rf "$DIR/engine.previous" "$DIR/staging"
            rm -f "$PKG"
            """,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
    };

    /// <summary>The PowerShell of each step (a Windows service for the Agent); exit codes 49-53 carry the outcomes.</summary>
    private static string WindowsStep(RuntimeBootstrapAction action) => action switch
    {
        RuntimeBootstrapAction.EnsureNoLegacyRuntime =>
            """
            try { $legacyService = Get-Service -Name $Legacy -ErrorAction SilentlyContinue } catch { [Console]::Error.WriteLine('LEGACY_CHECK_FAILED: ' + $_); exit 50 }
            if ($legacyService) { [Console]::Error.WriteLine("LEGACY_RUNTIME_PRESENT: the $Legacy service is installed"); exit 49 }
            exit 0
            """,
        RuntimeBootstrapAction.EnsurePrerequisites =>
            """
            if ($PSVersionTable.PSVersion.Major -lt 5) { [Console]::Error.WriteLine('Missing tools: PowerShell 5 or later'); exit 1 }
            """,
        RuntimeBootstrapAction.RecoverInterruptedSwitch =>
            """
            if (-not (Test-Path -LiteralPath "$Dir\engine") -and (Test-Path -LiteralPath "$Dir\engine.previous")) { Move-Item -LiteralPath "$Dir\engine.previous" -Destination "$Dir\engine" }
            """,
        RuntimeBootstrapAction.PrepareStagingDirectory =>
            """
            try { New-Item -ItemType Directory -Force -Path $Dir | Out-Null } catch { [Console]::Error.WriteLine("STAGING_ACCESS_DENIED: $_"); exit 51 }
            try { if (Test-Path -LiteralPath "$Dir\staging") { Remove-Item -LiteralPath "$Dir\staging" -Recurse -Force } } catch { [Console]::Error.WriteLine("STAGING_CLEANUP_FAILED: $_"); exit 52 }
            try { New-Item -ItemType Directory -Force -Path "$Dir\staging", "$Dir\data" | Out-Null } catch { [Console]::Error.WriteLine("STAGING_PREPARE_FAILED: $_"); exit 53 }
            """,
        RuntimeBootstrapAction.ExtractPackage =>
            """
            Expand-Archive -LiteralPath $Pkg -DestinationPath "$Dir\staging\engine" -Force
            if (-not (Test-Path -LiteralPath "$Dir\staging\engine\agent\DrareTor.Runtime.Agent.exe")) { [Console]::Error.WriteLine('The package holds no agent\DrareTor.Runtime.Agent.exe'); exit 1 }
            """,
        RuntimeBootstrapAction.MakeExecutables =>
            """
            Get-ChildItem -LiteralPath "$Dir\staging\engine" -Recurse -File | Unblock-File
            """,
        RuntimeBootstrapAction.SecureManagementToken =>
            """
            if (-not (Test-Path -LiteralPath "$Dir\data\credentials.json")) { Copy-Item -LiteralPath $Tok -Destination "$Dir\data\agent.token" -Force }
            icacls "$Dir\data" /inheritance:r /grant:r '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' | Out-Null
            if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
            """,
        RuntimeBootstrapAction.RemoveManagementTokenUpload =>
            """
            Remove-Item -LiteralPath $Tok -Force -ErrorAction SilentlyContinue
            """,
        RuntimeBootstrapAction.StopServiceIfPresent =>
            """
            if (Get-Service -Name $Svc -ErrorAction SilentlyContinue) { Stop-Service -Name $Svc -Force }
            """,
        RuntimeBootstrapAction.PromoteEngine =>
            """
            if (Test-Path -LiteralPath "$Dir\engine.previous") { Remove-Item -LiteralPath "$Dir\engine.previous" -Recurse -Force }
            if (Test-Path -LiteralPath "$Dir\engine") { Move-Item -LiteralPath "$Dir\engine" -Destination "$Dir\engine.previous" }
            Move-Item -LiteralPath "$Dir\staging\engine" -Destination "$Dir\engine"
            """,
        RuntimeBootstrapAction.RollbackEngine =>
            """
            if (Test-Path -LiteralPath "$Dir\engine.previous") {
              if (Test-Path -LiteralPath "$Dir\engine") { Remove-Item -LiteralPath "$Dir\engine" -Recurse -Force }
              Move-Item -LiteralPath "$Dir\engine.previous" -Destination "$Dir\engine"
            }
            """,
        RuntimeBootstrapAction.RegisterService =>
            """
            $binary = "`"$Dir\engine\agent\DrareTor.Runtime.Agent.exe`" --service --service-name $Svc --data `"$Dir\data`" --runtime `"$Dir\engine\runtime\DrareTor.Runtime.exe`" --urls $Urls --hmi-urls $Hmi"
            $startup = $(if ($Enable) { 'Automatic' } else { 'Manual' })
            if (Get-Service -Name $Svc -ErrorAction SilentlyContinue) {
              Set-ItemProperty -LiteralPath "HKLM:\SYSTEM\CurrentControlSet\Services\$Svc" -Name ImagePath -Value $binary
              Set-Service -Name $Svc -StartupType $startup
            } else {
              New-Service -Name $Svc -BinaryPathName $binary -DisplayName 'DrareTor Runtime Agent' -StartupType $startup | Out-Null
            }
            """,
        RuntimeBootstrapAction.StartService =>
            """
            Start-Service -Name $Svc
            """,
        RuntimeBootstrapAction.StartServiceIfPresent =>
            """
            if ((Get-Service -Name $Svc -ErrorAction SilentlyContinue) -and (Test-Path -LiteralPath "$Dir\engine")) { Start-Service -Name $Svc }
            """,
        RuntimeBootstrapAction.RestartService =>
            """
            Restart-Service -Name $Svc -Force
            """,
        RuntimeBootstrapAction.VerifyServiceRunning =>
            """
            [System.Net.ServicePointManager]::ServerCertificateValidationCallback = { $true }
            for ($attempt = 0; $attempt -lt 30; $attempt++) {
              try {
                if ((Get-Service -Name $Svc).Status -eq 'Running' -and (Invoke-WebRequest -UseBasicParsing -TimeoutSec 3 -Uri $Live).StatusCode -eq 200) { Write-Output "The Runtime Agent answers on $Live"; exit 0 }
              } catch { }
              Start-Sleep -Seconds 1
            }
            [Console]::Error.WriteLine("The Runtime Agent did not answer on $Live (service $((Get-Service -Name $Svc).Status))")
            exit 1
            """,
        RuntimeBootstrapAction.CommitEngine =>
            """
            if (Test-Path -LiteralPath "$Dir\engine.previous") { Remove-Item -LiteralPath "$Dir\engine.previous" -Recurse -Force }
            if (Test-Path -LiteralPath "$Dir\staging") { Remove-Item -LiteralPath "$Dir\staging" -Recurse -Force }
            Remove-Item -LiteralPath $Pkg -Force -ErrorAction SilentlyContinue
            """,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
    };
}
