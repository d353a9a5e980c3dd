/*
 * Ends authenticated sessions that have sat idle too long. For authenticated requests outside a
 * few skipped paths, it loads the user and takes the timeout from the parent account, or from the
 * user itself when there is no parent. It compares that timeout with the user's LastAccessAt. On
 * expiry it blacklists the bearer token in the database and the distributed cache and answers 401.
 * Otherwise it stamps LastAccessAt with the current time and continues. Scoped services come from
 * a fresh scope created per request.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using obnora.Configurations;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Distributed;

namespace obnora.Middlewares
{
    public class InactivityTimeoutMiddleware
    {
        private readonly RequestDelegate _next;

        public InactivityTimeoutMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, IServiceProvider serviceProvider)
        {

            // Allow public endpoints and if the user is not authenticated, skip checking.
            var path = context.Request.Path.Value?.ToLower() ?? "";
            // Skip inactivity check for auth endpoints
            if (path.Contains("/api/auth/") ||
                path.Contains("/api/public/") ||
                path.Contains("/api/profile") ||
                path.Contains("/health") ||
                path.Contains("/ticket-creation-hub") ||
                path.Contains("/swagger")
                )
            {
                // The path is lowercased and matched with Contains, so these markers match
                // anywhere in the path, for example "/x/health/check".
                await _next(context);
                return;
            }

            // This relies on authentication having already set context.User earlier in the
            // pipeline; anonymous requests pass through unchecked.
            if (context.User.Identity?.IsAuthenticated != true)
            {
                await _next(context);
                return;
            }

            try
            {
                // The scope, and the DatabaseContext inside it, is disposed when the try block
                // ends, which is before _next runs at the bottom.
                using var scope = serviceProvider.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
                var tokenReader = scope.ServiceProvider.GetRequiredService<IJwtToken>();
                var cache = scope.ServiceProvider.GetRequiredService<IDistributedCache>();

                // Guid.Empty means no usable user id came from the token, so the request continues
                // without a timeout check.
                var userId = tokenReader.ExtractUserId();
                if (userId == Guid.Empty)
                {
                    await _next(context);
                    return;
                }

                var user = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId);
                if (user == null)
                {
                    await _next(context);
                    return;
                }

                // If the user is a sub-user, refer to the parent user's logout settings.
                Guid? parentId = user.ParentId ?? user.Id;
                // With no ParentId, parentId equals the user's own id, so isParent is true and the
                // user's own settings apply.
                bool isParent = parentId == user.Id;
                User parentUser = user;

                // For a sub-user, if the parent row is gone, parentUser becomes null and the
                // 30-minute default below applies.
                if (!isParent && parentId != null)
                {
                    // Retrieve the parent user.
                    parentUser = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == parentId.Value);
                }

                // On a user's first request LastAccessAt is null, so the check is skipped and only
                // the access time is recorded.
                if (user.LastAccessAt != null)
                {
                    var idleDuration = DateTime.UtcNow - user.LastAccessAt.Value;

                    // An idleMinutes of 0 means no timeout. It stays 0 for the Never type and is
                    // 30 when the parent is missing.
                    int idleMinutes = 0;
                    if (parentUser == null)
                    {
                        idleMinutes = 30;
                    }
                    else if (parentUser.LogoutTimeoutType != LogoutTimeoutTypeEnum.Never)
                    {
                        // Unparsable strings leave the value at 0. Hour "1" and minute "30" give
                        // 90 minutes, while two blank strings give 0, which disables the timeout.
                        int.TryParse(parentUser.LogoutTimeoutHour, out int hrs);
                        int.TryParse(parentUser.LogoutTimeoutMinute, out int mins);
                        idleMinutes = (hrs * 60) + mins;
                    }

                    // The comparison uses >=, so a session idle exactly the limit has expired.
                    if (idleMinutes > 0 && idleDuration.TotalMinutes >= idleMinutes)
                    {
                        // Blacklist the token
                        var authHeader = context.Request.Headers["Authorization"].ToString();
                        // The token is stored only for a header that starts with the exact "Bearer
                        // " prefix; without it, the 401 is still sent.
                        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                        {
                            var token = authHeader["Bearer ".Length..];
                            dbContext.BlacklistedTokens.Add(new Models.BlacklistedToken
                            {
                                TokenId = token,
                                BlacklistDate = DateTime.UtcNow,
                                UserId = userId.ToString()
                            });
                            // The database row is saved first, then the raw token is cached as a
                            // key with a one-byte value for 7 days.
                            await dbContext.SaveChangesAsync();

                            // Cache as blacklisted
                            await cache.SetAsync(token, new byte[] { 1 }, new DistributedCacheEntryOptions
                            {
                                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(7)
                            });
                        }

                        // The pipeline is cut short here: _next is never called for an expired
                        // session.
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        await context.Response.WriteAsJsonAsync(new { Success = false, Message = "Your session has expired due to inactivity. Please log in again." });
                        return;
                    }
                }

                // Update last access
                user.LastAccessAt = DateTime.UtcNow;
                // Every request that passes the check writes the new access time to the database.
                await dbContext.SaveChangesAsync();
            }
            catch
            {
                // Silently swallow inactivity middleware errors — don't block auth flow
            }

            // Any exception in the try block, from lookups, blacklisting or saving, lets the
            // request reach _next as if no check had run.
            await _next(context);
        }
    }
}
