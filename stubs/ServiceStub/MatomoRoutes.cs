// Stand-in for the analytics service that ServiceLib's MatomoService reports to (prefix /matomo):
// each tracked event is recorded in memory, and GET /matomo/events lists them for a test or a person.

using System.Collections.Concurrent;

namespace ServiceStub;

public static class MatomoRoutes
{
    private static readonly ConcurrentQueue<object> _events = new();

    public static void MapMatomo(this WebApplication app)
    {
        var group = app.MapGroup("/matomo");

        group.MapPost("/matomo.php", (HttpRequest request) =>
        {
            var query = request.Query;
            _events.Enqueue(new { site = query["idsite"].ToString(), category = query["e_c"].ToString(), action = query["e_a"].ToString() });
            return Results.NoContent();
        });

        group.MapGet("/events", () => Results.Ok(_events.ToArray()));
    }
}
