// A stand-in for the Openprovider reseller API: the account's state, kept in memory, and what each request does to it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OpenproviderServer;

/// <summary>The account as the data file gives it: the login, the TLDs sold, premium names and names held elsewhere.</summary>
public sealed record AccountData(
    string Username,
    string Password,
    IReadOnlyList<TldOffer> Tlds,
    IReadOnlyList<PremiumName> Premium,
    IReadOnlyList<HeldName> External)
{
    public static AccountData Load(string path) =>
        JsonSerializer.Deserialize<AccountData>(
            File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
        ?? throw new InvalidDataException($"{path} holds no account.");
}

public sealed record TldOffer(string Name, string Currency, int MinPeriod, decimal Create, decimal Transfer, decimal Renew);

public sealed record PremiumName(string Name, string Currency, decimal Create);

/// <summary>A name registered at another registrar, transferable with its auth code.</summary>
public sealed record HeldName(string Name, string AuthCode);

public sealed class ApiState(AccountData data)
{
    private const int AuthenticationFailed = 196;
    private const int CustomerNotFound = 176;
    private const int HandleUnknown = 193;
    private const int ExtensionUnknown = 307;
    private const int DomainNotFree = 311;
    private const int AuthCodeMissing = 318;
    private const int DomainNotInAccount = 320;
    private const int DomainAlreadyInAccount = 326;
    private const int DomainUnknownToRegistry = 353;
    private const int AuthCodeIncorrect = 358;
    private const int RecordNotFound = 817;

    private static readonly string[] Roles = ["owner_handle", "admin_handle", "tech_handle", "billing_handle"];
    private static readonly string[] DomainSettings =
        ["name_servers", "autorenew", "is_private_whois_enabled", "is_locked", "owner_handle"];

    private readonly Lock _gate = new();
    private long _lastId = 1_000_000;

    /// <summary>The tokens the login issued, one a login.</summary>
    public HashSet<string> Tokens { get; } = [];

    public List<JsonObject> Domains { get; } = [];

    public Dictionary<string, JsonObject> Customers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each domain's zone by its full name, its records named relative to it ("" for the apex).</summary>
    public Dictionary<string, List<JsonObject>> Zones { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static IResult Unauthorized() =>
        Fail(StatusCodes.Status401Unauthorized, AuthenticationFailed, "Authentication/Authorization Failed");

    public bool Knows(string authorization)
    {
        lock (_gate)
        {
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal) && Tokens.Contains(authorization[7..]);
        }
    }

    public IResult Login(JsonObject body)
    {
        lock (_gate)
        {
            if ((string?)body["username"] != data.Username || (string?)body["password"] != data.Password)
            {
                return Unauthorized();
            }

            var token = NewSecret();
            Tokens.Add(token);
            // reseller_id is always 1 here, whereas the real API returns the account's own
            // reseller ID.
            return Ok(new JsonObject { ["token"] = token, ["reseller_id"] = 1 });
        }
    }

    public IResult Check(JsonObject body)
    {
        lock (_gate)
        {
            var results = new JsonArray();
            foreach (var item in Items(body["domains"]))
            {
                var name = FullName(item);
                if (Offer(name) is null)
                {
                    return Fail(StatusCodes.Status400BadRequest, ExtensionUnknown, "This extension is not sold.");
                }

                // Availability here is judged only from this account's domains and the held names
                // in the data file, while the real API asks the registry.
                var result = new JsonObject { ["domain"] = name, ["status"] = IsTaken(name) ? "active" : "free" };
                if (data.Premium.FirstOrDefault(premium => premium.Name == name) is { } premium)
                {
                    result["is_premium"] = true;
                    result["premium"] = new JsonObject
                    {
                        ["currency"] = premium.Currency,
                        ["price"] = new JsonObject { ["create"] = premium.Create },
                    };
                }

                results.Add(result);
            }

            return Ok(new JsonObject { ["results"] = results });
        }
    }

    /// <summary>A registration, or a transfer, which stays pending, of a name held elsewhere.</summary>
    public IResult Order(JsonObject body, bool transfer)
    {
        lock (_gate)
        {
            var name = FullName(body["domain"]);
            if (Offer(name) is null)
            {
                return Fail(StatusCodes.Status400BadRequest, ExtensionUnknown, "This extension is not sold.");
            }

            if (Roles.Any(role => (string?)body[role] is not { } handle || !Customers.ContainsKey(handle)))
            {
                return Fail(StatusCodes.Status400BadRequest, HandleUnknown, "A contact handle is unknown.");
            }

            if (Domains.Any(domain => FullName(domain["domain"]) == name))
            {
                return Fail(StatusCodes.Status400BadRequest, DomainAlreadyInAccount, "The domain is already in this account.");
            }

            var held = data.External.FirstOrDefault(external => external.Name == name);
            if (transfer)
            {
                var authCode = (string?)body["auth_code"];
                if (held is null)
                {
                    return Fail(StatusCodes.Status400BadRequest, DomainUnknownToRegistry, "The registry does not know the domain.");
                }

                if (string.IsNullOrWhiteSpace(authCode))
                {
                    return Fail(StatusCodes.Status400BadRequest, AuthCodeMissing, "The auth code is missing.");
                }

                if (authCode != held.AuthCode)
                {
                    return Fail(StatusCodes.Status400BadRequest, AuthCodeIncorrect, "The auth code is incorrect.");
                }
            }
            else if (held is not null)
            {
                return Fail(StatusCodes.Status400BadRequest, DomainNotFree, "The domain is not free.");
            }

            var now = DateTime.UtcNow;
            var labels = name.Split('.', 2);
            var domain = new JsonObject
            {
                ["id"] = ++_lastId,
                ["domain"] = new JsonObject { ["name"] = labels[0], ["extension"] = labels[1] },
                ["status"] = transfer ? "REQ" : "ACT",
                ["creation_date"] = Date(now),
                ["expiration_date"] = Date(now.AddYears((int?)body["period"] ?? 1)),
                ["autorenew"] = (string?)body["autorenew"] ?? "default",
                ["is_private_whois_enabled"] = (bool?)body["is_private_whois_enabled"] ?? false,
                ["is_private_whois_allowed"] = true,
                ["is_locked"] = false,
                ["is_lockable"] = true,
                ["name_servers"] = body["name_servers"]?.DeepClone() ?? new JsonArray(),
                ["auth_code"] = NewSecret(),
            };
            foreach (var role in Roles)
            {
                domain[role] = (string?)body[role];
            }

            Domains.Add(domain);
            Zones[name] = [];
            return Ok(Pick(domain, "id", "status", "expiration_date"));
        }
    }

    /// <summary>The domains of one full name, or those that use a handle in any role.</summary>
    public IResult ListDomains(string? fullName, string? contactHandle, int limit, int offset)
    {
        lock (_gate)
        {
            var found = Domains
                .Where(domain => fullName is null || FullName(domain["domain"]) == fullName.ToLowerInvariant())
                .Where(domain => contactHandle is null || Roles.Any(role => (string?)domain[role] == contactHandle))
                .ToList();
            return Page(found, limit, offset);
        }
    }

    public IResult GetDomain(long id)
    {
        lock (_gate)
        {
            return Find(id) is { } domain ? Ok(domain.DeepClone()) : DomainMissing();
        }
    }

    public IResult UpdateDomain(long id, JsonObject body)
    {
        lock (_gate)
        {
            if (Find(id) is not { } domain)
            {
                return DomainMissing();
            }

            if ((string?)body["owner_handle"] is { } owner && !Customers.ContainsKey(owner))
            {
                return Fail(StatusCodes.Status400BadRequest, HandleUnknown, "The contact handle is unknown.");
            }

            foreach (var setting in DomainSettings.Where(body.ContainsKey))
            {
                domain[setting] = body[setting]?.DeepClone();
            }

            return Ok(Pick(domain, "status"));
        }
    }

    /// <summary>Moves the expiry on by the period, in years.</summary>
    public IResult Renew(long id, JsonObject body)
    {
        lock (_gate)
        {
            if (Find(id) is not { } domain)
            {
                return DomainMissing();
            }

            var expiry = DateTime.Parse((string)domain["expiration_date"]!, CultureInfo.InvariantCulture);
            domain["expiration_date"] = Date(expiry.AddYears((int?)body["period"] ?? 1));
            return Ok(Pick(domain, "id", "status", "expiration_date"));
        }
    }

    public IResult AuthCode(long id)
    {
        lock (_gate)
        {
            return Find(id) is { } domain ? Ok(Pick(domain, "auth_code")) : DomainMissing();
        }
    }

    public IResult CreateCustomer(JsonObject body)
    {
        lock (_gate)
        {
            var handle = "CU" + (Customers.Count + 1).ToString("D6", CultureInfo.InvariantCulture) + "-OP";
            var customer = (JsonObject)body.DeepClone();
            customer["handle"] = handle;
            Customers[handle] = customer;
            return Ok(new JsonObject { ["handle"] = handle });
        }
    }

    /// <summary>The customers whose e-mail matches the pattern, where * stands for any run of characters.</summary>
    public IResult FindCustomers(string? emailPattern, int limit, int offset)
    {
        lock (_gate)
        {
            var pattern = new Regex(
                "^" + Regex.Escape(emailPattern ?? "*").Replace(@"\*", ".*", StringComparison.Ordinal) + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return Page(Customers.Values.Where(customer => pattern.IsMatch((string?)customer["email"] ?? "")).ToList(), limit, offset);
        }
    }

    public IResult GetCustomer(string handle)
    {
        lock (_gate)
        {
            return Customers.TryGetValue(handle, out var customer) ? Ok(customer.DeepClone()) : CustomerMissing();
        }
    }

    /// <summary>Changes the e-mail, phone and address; a handle's name and company stay.</summary>
    public IResult UpdateCustomer(string handle, JsonObject body)
    {
        lock (_gate)
        {
            if (!Customers.TryGetValue(handle, out var customer))
            {
                return CustomerMissing();
            }

            foreach (var field in new[] { "email", "phone", "address" }.Where(body.ContainsKey))
            {
                customer[field] = body[field]?.DeepClone();
            }

            return Ok(new JsonObject { ["success"] = true });
        }
    }

    public IResult ListRecords(string zone, int limit, int offset)
    {
        lock (_gate)
        {
            return Zones.TryGetValue(zone, out var records) ? Page(records, limit, offset) : DomainMissing();
        }
    }

    /// <summary>Removes, updates and adds records, all or none of them.</summary>
    public IResult UpdateZone(string zone, JsonObject body)
    {
        lock (_gate)
        {
            if (!Zones.TryGetValue(zone, out var records))
            {
                return DomainMissing();
            }

            var changes = body["records"];
            var changed = records.ToList();
            foreach (var item in Items(changes?["remove"]))
            {
                var index = IndexOf(changed, item, zone);
                if (index < 0)
                {
                    return RecordMissing();
                }

                changed.RemoveAt(index);
            }

            foreach (var item in Items(changes?["update"]))
            {
                var index = IndexOf(changed, item["original_record"], zone);
                if (index < 0)
                {
                    return RecordMissing();
                }

                changed[index] = Record(item["record"], zone);
            }

            changed.AddRange(Items(changes?["add"]).Select(item => Record(item, zone)));
            Zones[zone] = changed;
            return Ok(new JsonObject { ["success"] = true });
        }
    }

    public IResult ListTlds(int limit, int offset)
    {
        var tlds = data.Tlds.Select(tld => new JsonObject
        {
            ["name"] = tld.Name,
            ["min_period"] = tld.MinPeriod,
            ["prices"] = new JsonObject
            {
                ["create_price"] = Price(tld.Create, tld.Currency),
                ["transfer_price"] = Price(tld.Transfer, tld.Currency),
                ["renew_price"] = Price(tld.Renew, tld.Currency),
            },
        });
        return Page(tlds.ToList(), limit, offset);
    }

    private static IResult Ok(JsonNode data) => Results.Json(new JsonObject { ["code"] = 0, ["data"] = data });

    private static IResult Fail(int status, int code, string description) =>
        Results.Json(new JsonObject { ["code"] = code, ["desc"] = description }, statusCode: status);

    private static IResult DomainMissing() =>
        Fail(StatusCodes.Status404NotFound, DomainNotInAccount, "The domain is not in this account.");

    private static IResult CustomerMissing() =>
        Fail(StatusCodes.Status404NotFound, CustomerNotFound, "The customer does not exist.");

    private static IResult RecordMissing() =>
        Fail(StatusCodes.Status400BadRequest, RecordNotFound, "The record does not exist.");

    private static IResult Page(IReadOnlyList<JsonObject> items, int limit, int offset) => Ok(new JsonObject
    {
        ["results"] = new JsonArray(items.Skip(offset).Take(limit).Select(item => item.DeepClone()).ToArray()),
        ["total"] = items.Count,
    });

    private static JsonObject Pick(JsonObject from, params string[] names) =>
        new(names.Select(name => KeyValuePair.Create(name, from[name]?.DeepClone())));

    private static JsonObject Price(decimal amount, string currency) =>
        new() { ["reseller"] = new JsonObject { ["price"] = amount, ["currency"] = currency } };

    private static IEnumerable<JsonNode> Items(JsonNode? array) =>
        array is JsonArray items ? items.OfType<JsonNode>() : [];

    private static string FullName(JsonNode? domain) =>
        ((string?)domain?["name"] + "." + (string?)domain?["extension"]).ToLowerInvariant();

    private static string Date(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>A record as stored: its name relative to the zone, "" for the apex, and its type in capitals.</summary>
    private static JsonObject Record(JsonNode? item, string zone)
    {
        var name = ((string?)item?["name"] ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        name = name == "@" || name == zone ? "" : name.EndsWith("." + zone, StringComparison.Ordinal) ? name[..^(zone.Length + 1)] : name;
        var record = new JsonObject
        {
            ["name"] = name,
            ["type"] = ((string?)item?["type"] ?? "").ToUpperInvariant(),
            ["value"] = (string?)item?["value"],
            ["ttl"] = (int?)item?["ttl"] ?? 3600,
        };
        if (item?["prio"] is { } priority)
        {
            record["prio"] = (int)priority;
        }

        return record;
    }

    private static int IndexOf(List<JsonObject> records, JsonNode? item, string zone)
    {
        var wanted = Record(item, zone);
        return records.FindIndex(record =>
            (string?)record["name"] == (string?)wanted["name"]
            && (string?)record["type"] == (string?)wanted["type"]
            && (string?)record["value"] == (string?)wanted["value"]
            && (wanted["prio"] is null || (int?)record["prio"] == (int)wanted["prio"]!));
    }

    private TldOffer? Offer(string fullName) =>
        data.Tlds.FirstOrDefault(tld => fullName.EndsWith("." + tld.Name, StringComparison.Ordinal));

    private bool IsTaken(string fullName) =>
        Domains.Any(domain => FullName(domain["domain"]) == fullName) || data.External.Any(held => held.Name == fullName);

    private JsonObject? Find(long id) => Domains.FirstOrDefault(domain => (long?)domain["id"] == id);
}
