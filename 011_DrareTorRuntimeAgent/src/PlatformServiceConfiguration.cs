using System.Runtime.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Console;

namespace DrareTor.Runtime.Agent;

/// <summary>
/// Registers the operating system's service lifetime for the self contained engine. On
/// Windows the process becomes a service with SCM control receipt and writes its operational
/// events to the Application event log; on Linux it participates in systemd notifications
/// and writes to the journal, so the server's log retention and rotation apply.
/// </summary>
internal static class PlatformServiceConfiguration
{
    [SupportedOSPlatform("windows")]
    public static void ConfigureWindowsService(WebApplicationBuilder builder, string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        builder.Services.AddWindowsService(service => service.ServiceName = serviceName);
        builder.Logging.AddEventLog(settings => settings.SourceName = serviceName);
    }

    [SupportedOSPlatform("linux")]
    public static void ConfigureSystemd(WebApplicationBuilder builder, string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        builder.Services.AddSystemd();
        builder.Logging.AddSystemdConsole(options =>
            options.TimestampFormat = "yyyy-MM-ddTHH:mm:ss.fffK ");
    }
}
