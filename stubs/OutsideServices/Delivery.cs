// Test stand-in for the delivery partners' APIs: Porter (/porter), Mealshift (/mealshift) and
// LePont (/lepont). Fares are computed from the haversine distance of the given points.
using System.Text.Json.Nodes;

static class Delivery
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/porter/v1/get_quote", (HttpContext c) =>
        {
            // Any non-empty x-api-key is accepted here; the partner services check the key.
            if (H.Header(c, "x-api-key") == "") return H.Err(401, new { code = "unauthorized", message = "x-api-key header is required" });
            var req = H.Json(c);
            if (Point((req as JsonObject)?["pickup_details"], "lat", "lng") is not { } from || Point((req as JsonObject)?["drop_details"], "lat", "lng") is not { } to)
                return H.Err(400, new { code = "invalid_request", message = "pickup_details and drop_details need numeric lat and lng" });
            var km = Places.Km(from.lat, from.lng, to.lat, to.lng);
            return Results.Json(new
            {
                vehicles = new[]
                {
                    new
                    {
                        type = "2 Wheeler",
                        eta = new { value = (int)Math.Ceiling(km / 25 * 60), unit = "minutes" },
                        fare = new { minor_amount = (long)Math.Round((30 + 10 * km) * 100), currency = "INR" },
                    },
                },
            });
        });

        app.MapPost("/mealshift/auth/token", (HttpContext c) =>
        {
            if (H.Header(c, "ms-partner-id") == "") return H.Err(401, new { error = "ms-partner-id header is required" });
            if (H.Form(c).GetValueOrDefault("secret", "") == "") return H.Err(400, new { error = "secret is required" });
            // Any non-empty secret earns a fresh random token that is not remembered, so
            // MealshiftDenied later accepts any non-empty token at all.
            return Results.Json(new { token = H.NewId(40), expiresIn = 3600 });
        });

        app.MapPost("/mealshift/integration/tech-one/request-quote", (HttpContext c) =>
        {
            if (MealshiftDenied(c) is { } denied) return denied;
            var req = H.Json(c) as JsonObject;
            var address = H.Str(req?["address"]);
            if (Places.Find(address) is not { } drop) return H.Err(422, new { error = "address could not be located", address });
            // The pickup is always the first entry of places.json, as the request carries only the
            // drop address.
            var km = Places.Km(Places.All[0], drop);
            return Results.Json(new
            {
                price = new { DecimalPlaces = Math.Round(40 + 8 * km, 2) },
                distanceKm = Math.Round(km, 2),
                clientReference = H.Str(req?["clientReference"]),
            });
        });

        app.MapPost("/mealshift/integration/tech-one/publish", (HttpContext c) =>
        {
            if (MealshiftDenied(c) is { } denied) return denied;
            if (H.Json(c) is not JsonObject req || H.Str(req["id"]) == "") return H.Err(400, new { error = "order id is required" });
            // The order is not stored; the answer only echoes the given ids with a new MS-
            // reference.
            return Results.Json(new { id = "MS-" + H.NewId(10), clientReference = H.Str(req["clientReference"]), reference = H.Str(req["id"]), status = "PUBLISHED" });
        });

        app.MapPost("/lepont/calculate-price", (HttpContext c) =>
        {
            if (LePontDenied(c) is { } denied) return denied;
            var req = H.Json(c);
            if (Point(req, "pickup_lat", "pickup_lng") is not { } from || Point(req, "drop_lat", "drop_lng") is not { } to)
                return H.Err(400, new { message = "pickup_lat, pickup_lng, drop_lat and drop_lng are required numbers" });
            var km = Places.Km(from.lat, from.lng, to.lat, to.lng);
            return Results.Json(new { distanceInKm = Math.Round(km, 2), totaldeliverycost = LePontCost(km), serverTimestamp = DateTime.UtcNow.ToString("o") });
        });

        app.MapPost("/lepont/create-order", (HttpContext c) =>
        {
            if (LePontDenied(c) is { } denied) return denied;
            var req = H.Json(c);
            if (Point(Geo(req, "pickupAddress"), "latitude", "longitude") is not { } from
                || Point(Geo(req, "dropAddress"), "latitude", "longitude") is not { } to)
                return H.Err(400, new { message = "pickupAddress[0].geoLocation and dropAddress[0].geoLocation are required" });
            var km = Places.Km(from.lat, from.lng, to.lat, to.lng);
            return Results.Json(new
            {
                orderId = "LP" + H.NextNumber(),
                totaldeliverycost = LePontCost(km),
                createdAt = DateTime.UtcNow.ToString("o"),
                distanceInKm = Math.Round(km, 2),
            });
        });
    }

    static (double lat, double lng)? Point(JsonNode? n, string lat, string lng) =>
        n is JsonObject o && H.Num(o[lat]) is { } a && H.Num(o[lng]) is { } b ? (a, b) : null;

    static JsonNode? Geo(JsonNode? req, string list) =>
        req is JsonObject o && o[list] is JsonArray { Count: > 0 } a && a[0] is JsonObject first ? first["geoLocation"] : null;

    static double LePontCost(double km) => Math.Round(35 + 9 * km, 2);

    static IResult? MealshiftDenied(HttpContext c) =>
        H.Header(c, "ms-partner-id") == "" || H.Header(c, "ms-partner-token") == ""
            ? H.Err(401, new { error = "ms-partner-id and ms-partner-token headers are required" }) : null;

    static IResult? LePontDenied(HttpContext c) =>
        H.Header(c, "x-api-key") == "" ? H.Err(401, new { message = "x-api-key header is required" }) : null;
}
