// Test stand-in for the Razorpay payment-links API (/razorpay) and the Stripe checkout-session
// and payment-link API (/stripe), as called by the back end's payment-link code.
using System.Text;
using System.Text.Json.Nodes;

static class Payments
{

    public static void Map(WebApplication app)
    {
        app.MapPost("/razorpay/v1/payment_links", (HttpContext c) =>
        {
            if (RazorpayDenied(c) is { } denied) return denied;
            if (H.Json(c) is not JsonObject req) return RazorpayError("The request body must be a JSON object", null);
            var amount = H.Num(req["amount"]);
            if (amount is null) return RazorpayError("The amount field is required.", "amount");
            var paise = (long)Math.Round(amount.Value, MidpointRounding.AwayFromZero);
            if (paise < 100) return RazorpayError("The amount must be atleast INR 1.00", "amount");
            var notify = req["notify"] as JsonObject;
            var id = "plink_" + H.NewId(14);
            // The link is only answered, not kept, so its short_url is not backed by a real link
            // and its status never moves past created.
            var link = new JsonObject
            {
                ["id"] = id,
                ["short_url"] = "https://rzp.io/i/" + H.NewId(10),
                ["amount"] = paise,
                ["currency"] = H.Str(req["currency"]) is { Length: > 0 } cur ? cur : "INR",
                ["reference_id"] = H.Str(req["reference_id"]),
                ["description"] = H.Str(req["description"]),
                ["status"] = "created",
                ["accept_partial"] = H.Bool(req["accept_partial"]),
                ["reminder_enable"] = H.Bool(req["reminder_enable"]),
                ["upi_link"] = H.Bool(req["upi_link"]),
                ["whatsapp_link"] = false,
                ["user_id"] = "",
                ["callback_url"] = H.Str(req["callback_url"]),
                ["callback_method"] = H.Str(req["callback_method"]),
                ["customer"] = req["customer"] is JsonObject cust ? new JsonArray(H.Copy(cust)) : new JsonArray(),
                ["options"] = req["options"] is JsonObject opt ? new JsonArray(H.Copy(opt)) : new JsonArray(),
                ["reminders"] = new JsonArray(),
                ["notes"] = req["notes"] is JsonObject notes ? H.Copy(notes) : new JsonObject(),
                ["notify"] = new JsonObject
                {
                    ["sms"] = H.Bool(notify?["sms"]),
                    ["email"] = H.Bool(notify?["email"]),
                    ["whatsapp"] = H.Bool(notify?["whatsapp"]),
                },
                ["payments"] = null,
                ["amount_paid"] = 0,
                ["cancelled_at"] = 0,
                ["created_at"] = H.Unix(DateTime.UtcNow),
                ["expire_by"] = (long)(H.Num(req["expire_by"]) ?? 0),
                ["expired_at"] = 0,
                ["first_min_partial_amount"] = (long)(H.Num(req["first_min_partial_amount"]) ?? 0),
                ["updated_at"] = 0,
            };
            return Results.Json(link);
        });

        app.MapPost("/stripe/v1/checkout/sessions", (HttpContext c) =>
        {
            if (StripeDenied(c) is { } denied) return denied;
            var f = H.Form(c);
            if (!f.ContainsKey("mode")) return StripeError("Missing required param: mode.", "mode");
            if (LineItems(f, out var total) is { } err) return err;
            var id = "cs_test_" + H.NewId(24);
            var session = new JsonObject
            {
                ["id"] = id,
                ["object"] = "checkout.session",
                ["url"] = "https://checkout.stripe.com/c/pay/" + id,
                ["amount_total"] = total,
                ["amount_subtotal"] = total,
                ["currency"] = f.GetValueOrDefault("line_items[0][price_data][currency]", "").ToLowerInvariant(),
                ["mode"] = f["mode"],
                ["status"] = "open",
                ["payment_status"] = "unpaid",
                ["success_url"] = f.GetValueOrDefault("success_url"),
                ["cancel_url"] = f.GetValueOrDefault("cancel_url"),
                ["expires_at"] = long.TryParse(f.GetValueOrDefault("expires_at"), out var exp) ? exp : H.Unix(DateTime.UtcNow.AddHours(24)),
                ["created"] = H.Unix(DateTime.UtcNow),
                ["metadata"] = new JsonObject(),
            };
            return Results.Json(session);
        });

        app.MapPost("/stripe/v1/payment_links", (HttpContext c) =>
        {
            if (StripeDenied(c) is { } denied) return denied;
            var f = H.Form(c);
            if (!f.Keys.Any(k => k.StartsWith("line_items[")))
                return StripeError("Missing required param: line_items.", "line_items");
            if (LineItems(f, out var total) is { } err) return err;
            var id = "plink_" + H.NewId(24);
            var link = new JsonObject
            {
                ["id"] = id,
                ["object"] = "payment_link",
                ["url"] = "https://buy.stripe.com/" + id,
                ["active"] = true,
                ["amount_total"] = total,
                ["currency"] = f.GetValueOrDefault("line_items[0][price_data][currency]", "").ToLowerInvariant(),
                ["allow_promotion_codes"] = f.GetValueOrDefault("allow_promotion_codes") == "true",
                ["after_completion"] = new JsonObject
                {
                    ["type"] = f.GetValueOrDefault("after_completion[type]", "hosted_confirmation"),
                    ["redirect"] = f.TryGetValue("after_completion[redirect][url]", out var url) ? new JsonObject { ["url"] = url } : null,
                },
                ["metadata"] = new JsonObject(),
            };
            return Results.Json(link);
        });
    }

    /// <summary>
    /// Any Basic pair with a non-empty key id and secret is accepted; Razorpay checks the pair
    /// against the account.
    /// </summary>
    static IResult? RazorpayDenied(HttpContext c)
    {
        var auth = H.Header(c, "Authorization");
        if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':', 2);
                if (pair.Length == 2 && pair[0] != "" && pair[1] != "") return null;
            }
            catch (FormatException) { }
        }
        return H.Err(401, new { error = new { code = "BAD_REQUEST_ERROR", description = "The api key provided is invalid", source = "NA", step = "NA", reason = "NA" } });
    }

    static IResult RazorpayError(string description, string? field) =>
        H.Err(400, new { error = new { code = "BAD_REQUEST_ERROR", description, field, source = "business", step = "payment_initiation", reason = "input_validation_failed" } });

    /// <summary>
    /// Any non-empty Bearer key, or Basic user name, is accepted; Stripe rejects keys it does not
    /// know.
    /// </summary>
    static IResult? StripeDenied(HttpContext c)
    {
        var auth = H.Header(c, "Authorization");
        string key = "";
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) key = auth[7..].Trim();
        else if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try { key = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':')[0]; }
            catch (FormatException) { }
        }
        return key != "" ? null : H.Err(401, new { error = new { message = "You did not provide an API key.", type = "invalid_request_error" } });
    }

    static IResult StripeError(string message, string param) =>
        H.Err(400, new { error = new { message, param, type = "invalid_request_error" } });

    static IResult? LineItems(Dictionary<string, string> f, out long total)
    {
        total = 0;
        for (var i = 0; f.Keys.Any(k => k.StartsWith($"line_items[{i}]")); i++)
        {
            var p = $"line_items[{i}][price_data][unit_amount]";
            long unit = 0, qty = 1;
            // An item given by a price id rather than price_data adds nothing, since only
            // unit_amount is read, while Stripe takes the amount from the price. Items are read
            // from index 0 up to the first missing index, so items 0 and 2 count only the first;
            // e.g. unit_amount 500 with quantity 3 adds 1500.
            if (f.TryGetValue(p, out var u) && !long.TryParse(u, out unit))
                return StripeError($"Invalid integer: {u}", p);
            var q = $"line_items[{i}][quantity]";
            if (f.TryGetValue(q, out var qs) && !long.TryParse(qs, out qty))
                return StripeError($"Invalid integer: {qs}", q);
            total += unit * qty;
        }
        return null;
    }
}
