using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using FendeNor.Logging.Middlewares;
using FendeNor.Logging.Provider;
using FendeNor.Logging.Serilog;

namespace FendeNor.Logging;

public static class FendenorLoggingExtensions
{
    /// <summary>
    /// Sets Serilog up from the "FendenorLogging" section and makes it the app's logging, beside
    /// ContextLoggerProvider, and puts the request-logging middleware first in the pipeline.
    /// </summary>
    public static TBuilder AddFendenorLogging<TBuilder>(this TBuilder builder)
        where TBuilder : IHostApplicationBuilder
    {
        SerilogBootstrapper.Configure(builder.Services, builder.Configuration, builder.Environment);

        // Serilog already writes the console, so the default providers are dropped.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(dispose: true);
        builder.Logging.AddProvider(new ContextLoggerProvider());

        PropertyPusher.SetPusher(new SerilogPropertyPusher());
        builder.Services.AddSingleton<IStartupFilter, RequestLoggingStartupFilter>();

        return builder;
    }
}
