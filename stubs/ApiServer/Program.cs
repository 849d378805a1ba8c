// Stand-in for the app's REST back end (the server named by Settings.Server): answers the calls the
// app makes from an in-memory store seeded from a JSON file, and really changes that store. It
// listens on loopback only and prints each request it serves.
//
//   dotnet run --project stubs/ApiServer -- [SEED.json] [PORT | --urls http://127.0.0.1:PORT]
//
// The seed defaults to seed.json beside the program, the address to http://127.0.0.1:5080. The
// project key comes in the X-Api-Key header.
//
//   GET  /sensors/{address}                                  sensor by address; 404 when unknown
//   GET  /hives                                              hives of the key's project
//   POST /hives                {name}                        create a hive in the key's project
//   POST /hives/{id}/sensor    {macAddress, sensorClassID, sensorTypeID}
//                                                            register a sensor to a hive
//   POST /hives/{id}/sensor/{sensorId}?currentProjectKey=K   move a sensor to a hive; K is the key
//                                                            of the project it is in now
//   POST /admin/login          {username, password}          200, or 401 when refused
//   GET  /firmware/{product}                                 {version, automatic}; 404 when none
//   GET  /firmware/{product}/image                           the image, base64 in a JSON string
//
// A missing or unknown project key gives 401, a hive not of the key's project 404.
using System.Net;
using System.Text.Json;

const string ApiKeyHeader = "X-Api-Key";

var seedPath = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
    ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var port = args.FirstOrDefault(a => int.TryParse(a, out _));

var store = Store.Load(seedPath);

var builder = WebApplication.CreateBuilder(args.Where(a => a != seedPath && a != port).ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);

// --urls (read by the builder) or a bare port; either way only loopback addresses are accepted.
var urls = builder.Configuration["urls"] ?? $"http://127.0.0.1:{port ?? "5080"}";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
{
    var host = new Uri(url).Host;
    if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
    {
        Console.Error.WriteLine($"ApiServer listens on loopback only, not on {url}");
        return 1;
    }
}
builder.WebHost.UseUrls(urls);

var app = builder.Build();

app.Use(async (context, next) =>
{
    await next();
    var key = context.Request.Headers[ApiKeyHeader].ToString();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}"
        + (key.Length > 0 ? $" [{ApiKeyHeader}: {key}]" : "") + $" -> {context.Response.StatusCode}");
});

app.MapGet("/sensors/{address}", (string address) =>
{
    lock (store)
    {
        return store.Sensors.TryGetValue(address, out var sensor)
            ? Results.Ok(new SensorInfo(sensor.Id, sensor.Name, sensor.HiveId))
            : Results.NotFound();
    }
});

app.MapGet("/hives", (HttpRequest request) =>
{
    lock (store)
    {
        return store.Projects.TryGetValue(request.Headers[ApiKeyHeader].ToString(), out var hives)
            ? Results.Ok(hives)
            : Results.Unauthorized();
    }
});

app.MapPost("/hives", (HttpRequest request, NewHive body) =>
{
    lock (store)
    {
        if (!store.Projects.TryGetValue(request.Headers[ApiKeyHeader].ToString(), out var hives))
            return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(body?.Name))
            return Results.BadRequest();

        var hive = new Hive { Id = store.Projects.Values.SelectMany(h => h).Select(h => h.Id).DefaultIfEmpty().Max() + 1, Name = body.Name.Trim() };
        hives.Add(hive);
        Console.WriteLine($"  hive {hive.Id} \"{hive.Name}\" created");
        return Results.Created($"/hives/{hive.Id}", hive);
    }
});

app.MapPost("/hives/{id:int}/sensor", (HttpRequest request, int id, NewSensor body) =>
{
    lock (store)
    {
        if (!store.Projects.TryGetValue(request.Headers[ApiKeyHeader].ToString(), out var hives))
            return Results.Unauthorized();
        var hive = hives.FirstOrDefault(h => h.Id == id);
        if (hive == null)
            return Results.NotFound();
        if (string.IsNullOrWhiteSpace(body?.MacAddress))
            return Results.BadRequest();

        // The address is kept as sent; a sensor registered again under it keeps its id.
        if (!store.Sensors.TryGetValue(body.MacAddress, out var sensor))
        {
            sensor = new Sensor { Id = store.Sensors.Values.Select(s => s.Id).DefaultIfEmpty().Max() + 1 };
            store.Sensors[body.MacAddress] = sensor;
        }
        sensor.HiveId = hive.Id;
        sensor.Name = hive.Name;
        sensor.SensorClassID = body.SensorClassID;
        sensor.SensorTypeID = body.SensorTypeID;
        Console.WriteLine($"  sensor {sensor.Id} ({body.MacAddress}, {body.SensorClassID}{body.SensorTypeID}) registered to hive {hive.Id}");
        return Results.Ok(new SensorInfo(sensor.Id, sensor.Name, sensor.HiveId));
    }
});

app.MapPost("/hives/{id:int}/sensor/{sensorId:int}", (HttpRequest request, int id, int sensorId, string currentProjectKey = null) =>
{
    lock (store)
    {
        if (!store.Projects.TryGetValue(request.Headers[ApiKeyHeader].ToString(), out var hives))
            return Results.Unauthorized();
        var hive = hives.FirstOrDefault(h => h.Id == id);
        var sensor = store.Sensors.Values.FirstOrDefault(s => s.Id == sensorId);
        if (hive == null || sensor == null)
            return Results.NotFound();

        // A sensor in a hive is moved only with the key of the project that hive belongs to.
        if (sensor.HiveId is int current
            && !(currentProjectKey != null && store.Projects.TryGetValue(currentProjectKey, out var currentHives) && currentHives.Any(h => h.Id == current)))
            return Results.Unauthorized();

        sensor.HiveId = hive.Id;
        sensor.Name = hive.Name;
        Console.WriteLine($"  sensor {sensor.Id} moved to hive {hive.Id}");
        return Results.Ok(new SensorInfo(sensor.Id, sensor.Name, sensor.HiveId));
    }
});

app.MapPost("/admin/login", (Login body) =>
    body != null && body.Username == store.Admin.Username && body.Password == store.Admin.Password
        ? Results.Ok(new { body.Username })
        : Results.Unauthorized());

app.MapGet("/firmware/{product:guid}", (Guid product) =>
    store.Firmware.TryGetValue(product, out var firmware)
        ? Results.Ok(new { firmware.Version, firmware.Automatic })
        : Results.NotFound());

app.MapGet("/firmware/{product:guid}/image", (Guid product) =>
    store.Firmware.TryGetValue(product, out var firmware)
        ? Results.Ok(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(seedPath)), firmware.Image)))
        : Results.NotFound());

await app.StartAsync();
Console.WriteLine($"ApiServer listening on {string.Join(", ", app.Urls)} (seed {seedPath})");
await app.WaitForShutdownAsync();
return 0;

record SensorInfo(int Id, string Name, int? HiveId);
record NewHive(string Name);
record NewSensor(string MacAddress, string SensorClassID, string SensorTypeID);
record Login(string Username, string Password);

class Hive
{
    public int Id { get; set; }
    public string Name { get; set; }
}

class Sensor
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int? HiveId { get; set; }
    public string SensorClassID { get; set; }
    public string SensorTypeID { get; set; }
}

class Admin
{
    public string Username { get; set; }
    public string Password { get; set; }
}

class Firmware
{
    public string Version { get; set; }
    public bool Automatic { get; set; }
    /// <summary>The image file, beside the seed file.</summary>
    public string Image { get; set; }
}

/// <summary>
/// projects: project key -> hives; sensors: address (as the app sends it) -> sensor; admin: the
/// admin account; firmware: product -> newest firmware.
/// </summary>
class Store
{
    public Dictionary<string, List<Hive>> Projects { get; set; } = new();
    public Dictionary<string, Sensor> Sensors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Admin Admin { get; set; } = new();
    public Dictionary<Guid, Firmware> Firmware { get; set; } = new();

    public static Store Load(string path)
    {
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        store.Sensors = new Dictionary<string, Sensor>(store.Sensors, StringComparer.OrdinalIgnoreCase);
        return store;
    }
}
