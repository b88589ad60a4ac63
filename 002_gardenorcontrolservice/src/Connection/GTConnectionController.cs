/*
 * Builds and starts an ASP.NET Core host for the four SignalR hubs, guarded by an API key
 * authentication scheme. The constructor sets the URL and log level, registers GTApiKeyHandler
 * under GTSecurityConsts.AuthenticationScheme, and adds authorization and SignalR. It then builds
 * the app, adds the authentication and authorization middleware, and maps each hub with
 * RequireAuthorization before starting. Stop blocks until the host has shut down.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using gardenor_control_service.Connection.Hubs;
using gardenor_control_service.Const;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog;
using quamebex.Config;
using Shared.Connection;

namespace gardenor_control_service.Connection;

/// <summary>
/// Web host of the main: the hubs at the endpoints of GTConnectionConsts on GTServiceConfig.BaseUrl,
/// open only to connections that carry the API key. It listens once the constructor returns.
/// </summary>
public class GTConnectionController
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly WebApplication _app;

    public GTConnectionController()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(GTServiceConfig.BaseUrl);
        builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
        // Registering the handler as the default scheme makes RequireAuthorization on the hubs run
        // it, so a request without the key gets 401 Unauthorized, as HubTests checks.
        builder.Services.AddAuthentication(GTSecurityConsts.AuthenticationScheme)
            .AddScheme<AuthenticationSchemeOptions, GTApiKeyHandler>(GTSecurityConsts.AuthenticationScheme, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR();

        _app = builder.Build();
        // Authentication has to come before authorization in the pipeline; otherwise the hub
        // endpoints would see no authenticated user and refuse every request.
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapHub<GTMain>(GTConnectionConsts.MainEndpoint).RequireAuthorization();
        _app.MapHub<GTSatellite>(GTConnectionConsts.SatelliteEndpoint).RequireAuthorization();
        _app.MapHub<GTStatus>(GTConnectionConsts.StatusEndpoint).RequireAuthorization();
        _app.MapHub<GTSatInfo>(GTConnectionConsts.SatInfoEndpoint).RequireAuthorization();
        // Start returns once the server listens, unlike Run, which would block the constructor
        // until shutdown.
        _app.Start();
        Logger.Info("Hubs listening on {0}", GTServiceConfig.BaseUrl);
    }

    public void Stop()
    {
        // Blocks the caller until the host has stopped.
        _app.StopAsync().GetAwaiter().GetResult();
        Logger.Info("Hubs stopped");
    }

    /// <summary>
    /// Admits a request only when its API key header holds GTSecurityConsts.SignalRApiKey.
    /// </summary>
    private class GTApiKeyHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // The header must hold exactly the key; any other value fails authentication.
            if (Request.Headers[GTSecurityConsts.ApiKeyHeaderName] != GTSecurityConsts.SignalRApiKey)
            {
                return Task.FromResult(AuthenticateResult.Fail("Invalid API key"));
            }

            // An identity with an authentication type, here the scheme name, counts as
            // authenticated, which satisfies RequireAuthorization; no claims are added.
            var principal = new ClaimsPrincipal(new ClaimsIdentity(Scheme.Name));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
        }
    }
}
