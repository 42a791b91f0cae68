namespace Miravex.PcCare.Stubs;

/// <summary>Builds the stand-in on 127.0.0.1. Settings: <c>--urls</c> (default
/// http://127.0.0.1:5080) and <c>--messages</c>, the JSON file of messages and placements.</summary>
public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.AddSingleton(new MessagingStore(builder.Configuration["messages"]));

        var app = builder.Build();
        app.MapMessagingServer();
        app.MapLicenceServer();
        return app;
    }
}
