// Stand-in for the Sentry.Serilog package, which the registry here does not serve.
// Only the members the service calls: WriteTo.Sentry(o => ...) and its options. The events are handed
// on to the served Sentry package (SentrySdk), which does the real sending.
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog;

public class SentrySerilogOptions
{
    public string? Dsn { get; set; }
    public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
    public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
    public bool AttachStacktrace { get; set; }
    public bool SendDefaultPii { get; set; }
    public bool Debug { get; set; }
}

public static class SentrySinkExtensions
{
    public static LoggerConfiguration Sentry(this LoggerSinkConfiguration writeTo, Action<SentrySerilogOptions> configure)
    {
        var options = new SentrySerilogOptions();
        configure(options);
        SentrySdk.Init(o =>
        {
            o.Dsn = options.Dsn;
            o.AttachStacktrace = options.AttachStacktrace;
            o.SendDefaultPii = options.SendDefaultPii;
            o.Debug = options.Debug;
        });
        return writeTo.Sink(new SentrySink(options), options.MinimumBreadcrumbLevel);
    }
}

internal sealed class SentrySink(SentrySerilogOptions options) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        // Only the rendered text goes to Sentry here; the public Sentry.Serilog sink also sends
        // the message template and the event's properties as extra data, which this stub drops.
        var message = logEvent.RenderMessage();
        if (logEvent.Level < options.MinimumEventLevel)
        {
            SentrySdk.AddBreadcrumb(message, level: logEvent.Level switch
            {
                LogEventLevel.Warning => BreadcrumbLevel.Warning,
                LogEventLevel.Debug or LogEventLevel.Verbose => BreadcrumbLevel.Debug,
                _ => BreadcrumbLevel.Info
            });
            return;
        }
        var level = logEvent.Level == LogEventLevel.Fatal ? SentryLevel.Fatal : SentryLevel.Error;
        if (logEvent.Exception != null)
            SentrySdk.CaptureException(logEvent.Exception, scope => { scope.Level = level; scope.SetExtra("message", message); });
        else
            SentrySdk.CaptureMessage(message, level);
    }
}
