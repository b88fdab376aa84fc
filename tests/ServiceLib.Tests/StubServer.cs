using ServiceStub;

namespace ServiceLib.Tests;

/// <summary>The service stand-in, started in-process once per test run on a free loopback port.</summary>
public static class StubServer
{
    private static readonly Lazy<string> _baseUrl = new(() =>
    {
        var app = StubApp.Build(["--urls", "http://127.0.0.1:0"]);
        // Off the test's context, which would wait for this blocked thread.
        Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        return app.Urls.First().TrimEnd('/');
    });

    /// <summary>E.g. http://127.0.0.1:41234, without a trailing slash.</summary>
    public static string BaseUrl => _baseUrl.Value;
}
