/*
 * Runs the agent as a Windows service. It builds a generic host with the Windows-service lifetime,
 * drops every logging provider in favour of the FileLog and registers one worker that runs
 * AgentLoop until the host stops. It returns 0 when the host ends normally and 1 after logging an
 * exception.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PiperAgent.Service;

public static class ServiceHost
{
    public const string ServiceName = "PiperAgent";

    public static int Run(string version)
    {
        var log = new FileLog(null, "agent");
        try
        {
            // If lowering the priority fails, the service still starts at normal priority.
            try { System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch { /* meglio il normale che nessun servizio */ }
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders(); // si scrive solo nel FileLog
            builder.Services.AddWindowsService(o => o.ServiceName = ServiceName);
            builder.Services.Configure<HostOptions>(o =>
            {
                // Upper limit on how long stopping may take.
                o.ShutdownTimeout = TimeSpan.FromSeconds(10);
                // un'eccezione non gestita del worker non ferma il servizio
                o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
            });
            builder.Services.AddSingleton(log);
            // A factory is used because the version string is not a registered service.
            builder.Services.AddHostedService(sp => new AgentWorker(version, sp.GetRequiredService<FileLog>()));
            // Run blocks until the service is stopped.
            builder.Build().Run();
            return 0;
        }
        catch (Exception ex)
        {
            log.Error($"Il servizio e' terminato con errore: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }

    private sealed class AgentWorker : BackgroundService
    {
        private readonly string _version;
        private readonly FileLog _log;

        public AgentWorker(string version, FileLog log) { _version = version; _log = log; }

        /// <summary>
        /// The loop's task becomes the worker's task; with Ignore configured above, a fault in it
        /// does not stop the host.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => new AgentLoop(_version, _log).RunAsync(stoppingToken);
    }
}
