// Stand-in for Klaviyo's API server (JSON:API under /api/): the endpoints the plugin calls, done in memory.
// It accepts only the private key it was started with (setting KLAVIYO_PRIVATE_KEY, default "pk_test").
using System.Net.Mail;
using System.Text.Json.Nodes;

KlaviyoApiServer.Build(args).Run();

public static class KlaviyoApiServer
{
    private const int PageSize = 10;

    private record KlaviyoList(string Id, string Name, HashSet<string> Profiles);

    private static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static bool IsEmail(string email) =>
        MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.');

    private static IResult Errors(int status, IEnumerable<(string Detail, string Pointer)> errors) => Results.Json(new
    {
        errors = errors.Select(error => new
        {
            id = Guid.NewGuid().ToString(),
            status,
            code = status == 401 ? "not_authenticated" : status == 404 ? "not_found" : "invalid",
            title = status == 401 ? "Incorrect authentication credentials." : status == 404 ? "Not found." : "Invalid input.",
            detail = error.Detail,
            source = new { pointer = error.Pointer }
        })
    }, statusCode: status);

    private static IResult Error(int status, string detail, string pointer) => Errors(status, [(detail, pointer)]);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var privateKey = app.Configuration["KLAVIYO_PRIVATE_KEY"] ?? "pk_test";
        var lists = new List<KlaviyoList>();
        var events = new List<JsonNode>();

        app.Use(async (context, next) =>
        {
            // Only the Authorization header is checked; Klaviyo also requires a revision header on
            // each request, which this stub neither needs nor reads.
            if (context.Request.Headers.Authorization != $"Klaviyo-API-Key {privateKey}")
                await Error(401, "Missing or invalid private key.", "/").ExecuteAsync(context);
            else
                await next();

            Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Response.StatusCode}");
        });

        app.MapGet("/api/lists/", (HttpRequest request) =>
        {
            // The cursor here is a numeric offset advanced by PageSize, whereas Klaviyo's page
            // cursors are opaque strings.
            var cursor = int.TryParse(request.Query["page[cursor]"], out var value) ? value : 0;
            lock (lists)
            {
                var next = cursor + PageSize < lists.Count ? $"{request.Scheme}://{request.Host}/api/lists/?page%5Bcursor%5D={cursor + PageSize}" : null;
                return Results.Json(new
                {
                    data = lists.Skip(cursor).Take(PageSize).Select(list => new { type = "list", id = list.Id, attributes = new { name = list.Name } }),
                    links = new { self = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString}", next }
                });
            }
        });

        app.MapPost("/api/lists/", (JsonNode body) =>
        {
            var name = Text(body?["data"]?["attributes"]?["name"]);
            if (string.IsNullOrWhiteSpace(name))
                return Error(400, "A list needs a name.", "/data/attributes/name");

            var list = new KlaviyoList(Guid.NewGuid().ToString("N")[..6].ToUpperInvariant(), name, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            lock (lists)
                lists.Add(list);

            return Results.Json(new { data = new { type = "list", id = list.Id, attributes = new { name } } }, statusCode: 201);
        });

        app.MapGet("/api/lists/{id}/profiles/", (string id) =>
        {
            // All members come back in one response without profile ids or paging links, whereas
            // Klaviyo pages list profiles and gives each one an id.
            lock (lists)
                return lists.FirstOrDefault(l => l.Id == id) is KlaviyoList list
                    ? Results.Json(new { data = list.Profiles.Select(email => new { type = "profile", attributes = new { email } }) })
                    : Error(404, $"A list with id {id} does not exist.", "/id");
        });

        app.MapPost("/api/events/", (JsonNode body) =>
        {
            var data = body?["data"];
            var attributes = data?["attributes"];
            var profile = attributes?["profile"]?["data"]?["attributes"];
            if (Text(data?["type"]) != "event")
                return Error(400, "The type must be event.", "/data/type");
            if (string.IsNullOrWhiteSpace(Text(attributes?["metric"]?["data"]?["attributes"]?["name"])))
                return Error(400, "The event needs a metric name.", "/data/attributes/metric/data/attributes/name");
            if (string.IsNullOrWhiteSpace(Text(profile?["email"])) && string.IsNullOrWhiteSpace(Text(profile?["phone_number"])))
                return Error(400, "The profile needs an email or a phone number.", "/data/attributes/profile/data/attributes");

            lock (events)
                events.Add(data);

            return Results.Accepted();
        });

        app.MapGet("/api/events/", () =>
        {
            lock (events)
                return Results.Json(new { data = events.ToList() });
        });

        IResult SubscriptionJob(JsonNode body, string type, bool subscribe)
        {
            var data = body?["data"];
            if (Text(data?["type"]) != type)
                return Error(400, $"The type must be {type}.", "/data/type");

            var listId = Text(data["relationships"]?["list"]?["data"]?["id"]);
            lock (lists)
            {
                var list = lists.FirstOrDefault(l => l.Id == listId);
                if (list == null)
                    return Error(404, $"A list with id {listId} does not exist.", "/data/relationships/list/data/id");

                var emails = (data["attributes"]?["profiles"]?["data"]?.AsArray() ?? []).Select(profile => Text(profile?["attributes"]?["email"])).ToList();
                var invalid = emails.Select((email, index) => (email, index)).Where(profile => !IsEmail(profile.email)).ToList();
                if (invalid.Any())
                    return Errors(400, invalid.Select(profile => ($"Invalid email address: {profile.email}", $"/data/{profile.index}/attributes/email")));

                if (subscribe)
                    list.Profiles.UnionWith(emails);
                else
                    list.Profiles.ExceptWith(emails);
            }

            return Results.Accepted();
        }

        app.MapPost("/api/profile-subscription-bulk-create-jobs/", (JsonNode body) => SubscriptionJob(body, "profile-subscription-bulk-create-job", true));
        app.MapPost("/api/profile-subscription-bulk-delete-jobs/", (JsonNode body) => SubscriptionJob(body, "profile-subscription-bulk-delete-job", false));

        return app;
    }
}
