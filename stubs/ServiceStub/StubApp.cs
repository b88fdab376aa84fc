// Stand-in for the outside services our clients call: builds the one stub program.
namespace ServiceStub;

/// <summary>Builds the stub app; tests start it in-process with <c>--urls http://127.0.0.1:0</c> and read
/// the port back from <c>app.Urls</c>.</summary>
public static class StubApp
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        // One route group per service, each in its own file with its own in-memory store.
        app.MapSubscriptionRoutes();
        app.MapPrivateApi();
        app.MapMatomo();
        app.MapYakPayRoutes();
        app.MapTerRoutes();
        app.MapDiagnosticRoutes();
        return app;
    }
}
