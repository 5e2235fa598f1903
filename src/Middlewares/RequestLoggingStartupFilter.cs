/*
 * Places the request logging middleware ahead of everything the application configures, by adding
 * it before calling the next configure delegate.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace FendeNor.Logging.Middlewares;

public class RequestLoggingStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
    {
        return app =>
        {
            app.UseMiddleware<RequestLoggingMiddleware>();

            next(app);
        };
    }
}
