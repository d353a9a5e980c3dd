/*
 * Middleware that stamps one fixed PathBase on every request before passing it on.
 */
using Microsoft.AspNetCore.Http;

namespace obnora.Middlewares
{
    public class GlobalRoutePrefixMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly string _routePrefix;

        public GlobalRoutePrefixMiddleware(RequestDelegate next, string routePrefix)
        {
            _next = next;
            _routePrefix = routePrefix;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Replaces any PathBase set earlier in the pipeline. Path itself is left unchanged.
            context.Request.PathBase = new PathString(_routePrefix);
            await _next(context);
        }
    }
}
