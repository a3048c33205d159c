// Test stand-in for the point-of-sale and push services: Petpooja save order (/petpooja),
// EposNow transactions (/eposnow) and Firebase Cloud Messaging with its OAuth token (/firebase).
using System.Text.Json.Nodes;

static class Pos
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/petpooja/{**path}", (HttpContext c) =>
        {
            if (H.Json(c) is not JsonObject req) return Results.Json(new { success = "0", message = "Invalid JSON" });
            if (new[] { "app_key", "app_secret", "access_token" }.Any(k => H.Str(req[k]) == ""))
                return Results.Json(new { success = "0", message = "Invalid app_key, app_secret or access_token" });
            var info = (req["orderinfo"] as JsonObject)?["OrderInfo"] as JsonObject;
            var restId = H.Str((((info?["Restaurant"] as JsonObject)?["details"]) as JsonObject)?["restID"]);
            var orderId = H.Str((((info?["Order"] as JsonObject)?["details"]) as JsonObject)?["orderID"]);
            if (restId == "" || orderId == "") return Results.Json(new { success = "0", message = "restID and orderID are required" });
            return Results.Json(new { success = "1", message = "Order saved successfully", restID = restId, clientOrderID = orderId, orderID = H.NextNumber().ToString() });
        });

        app.MapPost("/eposnow/{**path}", (HttpContext c) =>
        {
            if (H.Header(c, "Authorization") == "") return H.Err(401, new { Message = "Authorization has been denied for this request." });
            if (H.Json(c) is not JsonObject tx) return H.Err(400, new { Message = "The request is invalid." });
            var id = H.NextNumber();
            tx["Id"] = id;
            tx["DateTime"] ??= DateTime.UtcNow.ToString("s");
            if (tx["TransactionItems"] is JsonArray { Count: > 0 } items)
            {
                double total = 0;
                foreach (var item in items.OfType<JsonObject>())
                {
                    item["Id"] = H.NextNumber();
                    item["TransactionId"] = id;
                    total += (H.Num(item["UnitPrice"]) ?? 0) * (H.Num(item["Quantity"]) ?? 1);
                }
                tx["TotalAmount"] = Math.Round(total - (H.Num(tx["DiscountValue"]) ?? 0), 2);
            }
            foreach (var tender in (tx["Tenders"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                tender["TransactionId"] = id;
            return Results.Json(tx);
        });

        app.MapPost("/firebase/token", (HttpContext c) =>
        {
            var f = H.Form(c);
            // Any non-empty grant_type and assertion get a token here. Google's OAuth token
            // endpoint verifies the signed JWT assertion and refuses one it cannot verify.
            if (f.GetValueOrDefault("grant_type", "") == "" || f.GetValueOrDefault("assertion", "") == "")
                return H.Err(400, new { error = "invalid_request", error_description = "grant_type and assertion are required" });
            return Results.Json(new { access_token = "ya29.standin-" + H.NewId(40), expires_in = 3600, token_type = "Bearer" });
        });

        app.MapPost("/firebase/v1/projects/{project}/messages:send", (HttpContext c, string project) =>
        {
            // Any header that starts with Bearer passes, whatever the token. FCM itself rejects a
            // token it did not issue with 401 UNAUTHENTICATED.
            if (!H.Header(c, "Authorization").StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return FcmError(401, "Request is missing required authentication credential.", "UNAUTHENTICATED");
            var msg = (H.Json(c) as JsonObject)?["message"] as JsonObject;
            if (msg is null || new[] { "topic", "token", "condition" }.All(k => H.Str(msg[k]) == ""))
                return FcmError(400, "message with one of topic, token or condition is required", "INVALID_ARGUMENT");
            return Results.Json(new { name = $"projects/{project}/messages/{H.NextNumber()}" });
        });
    }

    static IResult FcmError(int code, string message, string status) => H.Err(code, new { error = new { code, message, status } });
}
