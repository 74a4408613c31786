/*
 * Makes a single TCP connection attempt to a connection's host and port, limited by both the
 * caller's token and the connection's own timeout, and reports the outcome and elapsed time as a
 * result record rather than throwing.
 */
using System.Diagnostics;
using System.Net.Sockets;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>
/// A single-use reachability test for a project communication endpoint. It deliberately avoids
/// creating runtime protocol connections so engineers can test addresses without changing data.
/// </summary>
public sealed record ConnectionDiagnosticResult(bool Success, TimeSpan Elapsed, string Message);

public static class ConnectionDiagnosticService
{
    public static async Task<ConnectionDiagnosticResult> TestAsync(
        ConnectionDefinition? connection,
        CancellationToken cancellationToken = default)
    {
        if (connection == null)
        {
            return new ConnectionDiagnosticResult(false, TimeSpan.Zero, "Select a connection first.");
        }

        var host = connection.Host;
        var port = connection.Port;
        // A linked source lets either the caller's cancellation or the timeout below abort the
        // connect.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            cts.CancelAfter(connection.ConnectTimeoutMs);
            using (var tcpClient = new TcpClient())
            {
                // The client is closed right after connecting, since only reachability is
                // measured.
                await tcpClient.ConnectAsync(host, port, cts.Token);
            }

            return new ConnectionDiagnosticResult(true, stopwatch.Elapsed, $"Connected to {host}:{port}.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter checks the caller's own token, so when both fire, cancellation wins over
            // timeout.
            return new ConnectionDiagnosticResult(false, stopwatch.Elapsed, "Connection test cancelled.");
        }
        catch (OperationCanceledException)
        {
            // Reaching here means only the timeout from the linked source fired.
            return new ConnectionDiagnosticResult(false, stopwatch.Elapsed, "Connection timed out.");
        }
        catch (Exception ex)
        {
            // Other failures, such as refused or unresolvable addresses, report the exception's
            // message.
            return new ConnectionDiagnosticResult(false, stopwatch.Elapsed, ex.Message);
        }
    }
}
