// Licence server stand-in: answers every request with a refusal (JSON {granted, status, message, trialEnd}).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LicenceServer;

public static class LicenceServerApp
{
    public const string RefusalMessage = "Licence refused by the licence server.";

    /// <summary>
    /// Builds the app bound to 127.0.0.1 on the port given by "--port N" / configuration "Port" (default 5082; 0 = any free port).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("Port", 5082);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        var app = builder.Build();
        app.Map("/{**path}", () => Results.Json(new
        {
            granted = false,
            status = "Refused",
            message = RefusalMessage,
            trialEnd = (string)null
        }));

        return app;
    }
}
