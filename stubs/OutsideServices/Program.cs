// Test stand-in for the outside HTTP services the WhatsApp shop back end calls
// (Razorpay, Stripe, Bird, Google Maps, Porter, Mealshift, LePont, Petpooja, EposNow, Firebase).
// Every answer is computed from the request; every request is kept in memory for GET /received.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("OUTSIDE_URL") ?? "http://127.0.0.1:9100");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.DictionaryKeyPolicy = null;
});
var app = builder.Build();

var received = new List<object>();
string[] keptHeaders = { "Authorization", "Content-Type", "x-api-key", "ms-partner-id", "ms-partner-token" };

app.Use(async (ctx, next) =>
{
    ctx.Request.EnableBuffering();
    using (var reader = new StreamReader(ctx.Request.Body, leaveOpen: true))
        ctx.Items["body"] = await reader.ReadToEndAsync();
    ctx.Request.Body.Position = 0;
    try { await next(); }
    finally
    {
        if (!ctx.Request.Path.StartsWithSegments("/received"))
        {
            var headers = keptHeaders.Where(h => ctx.Request.Headers.ContainsKey(h))
                .ToDictionary(h => h, h => ctx.Request.Headers[h].ToString());
            var entry = new
            {
                time = DateTime.UtcNow.ToString("o"),
                method = ctx.Request.Method,
                path = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget ?? ctx.Request.Path + ctx.Request.QueryString,
                headers,
                body = H.Body(ctx),
                status = ctx.Response.StatusCode,
            };
            lock (received) received.Add(entry);
        }
    }
});

app.MapGet("/health", () => "ok");
app.MapGet("/received", () => { lock (received) return Results.Json(received.ToArray()); });

Payments.Map(app);
Bird.Map(app);
Google.Map(app);
Delivery.Map(app);
Pos.Map(app);

app.Run();

static class H
{
    static long counter = 100000;

    public static string Body(HttpContext c) => c.Items["body"] as string ?? "";

    public static JsonNode? Json(HttpContext c)
    {
        try { return JsonNode.Parse(Body(c)); } catch (Exception) { return null; }
    }

    public static Dictionary<string, string> Form(HttpContext c) =>
        QueryHelpers.ParseQuery(Body(c)).ToDictionary(k => k.Key, k => k.Value.ToString());

    public static string Header(HttpContext c, string name) => c.Request.Headers[name].ToString().Trim();

    public static IResult Err(int status, object body) => Results.Json(body, statusCode: status);

    public static string NewId(int n) =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", n);

    public static long NextNumber() => Interlocked.Increment(ref counter);

    public static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();

    public static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue(out double d)) return d;
        if (v.TryGetValue(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
        return null;
    }

    public static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;

    public static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : n?.ToJsonString() ?? "";

    public static JsonNode? Copy(JsonNode? n) => n?.DeepClone();
}
