// Stand-in for the Loco3 server: the two routes the plug-in's ILocoClientApi calls, answered from the data folder.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LocoServer;

/// <summary>
/// GET /tanks?shipImo=... answers the tank states held for that ship in data/tanks.json (an empty list for a ship it
/// holds nothing for); POST /stowage-plan stores a posted plan as data/stowage-plan-&lt;shipImo&gt;.json.
/// </summary>
internal sealed class LocoApi
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    // The plug-in sends and reads camelCase names (System.Text.Json web defaults); reading here ignores case.
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    private readonly string _dataFolder;

    public LocoApi(string dataFolder)
    {
        _dataFolder = dataFolder;
    }

    public void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath.TrimEnd('/');
        int status;
        try
        {
            if (path.Equals("/tanks", StringComparison.OrdinalIgnoreCase))
                status = request.HttpMethod == "GET" ? GetTanks(context) : Answer(context, 405, new { error = "Use GET." });
            else if (path.Equals("/stowage-plan", StringComparison.OrdinalIgnoreCase))
                status = request.HttpMethod == "POST" ? PostStowagePlan(context) : Answer(context, 405, new { error = "Use POST." });
            else
                status = Answer(context, 404, new { error = $"No route {path}." });
        }
        catch (Exception ex)
        {
            status = Answer(context, 500, new { error = ex.Message });
        }

        Console.Error.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
    }

    private int GetTanks(HttpListenerContext context)
    {
        var shipImo = context.Request.QueryString["shipImo"];
        if (string.IsNullOrWhiteSpace(shipImo))
            return Answer(context, 400, new { error = "Query parameter shipImo is required." });

        var tanksFile = Path.Combine(_dataFolder, "tanks.json");
        var held = File.Exists(tanksFile)
            ? JsonConvert.DeserializeObject<Dictionary<string, List<TankState>>>(File.ReadAllText(tanksFile, Utf8), JsonSettings)
            : null;

        var states = held?.FirstOrDefault(pair => string.Equals(pair.Key, shipImo, StringComparison.OrdinalIgnoreCase)).Value;
        return Answer(context, 200, states ?? new List<TankState>());
    }

    private int PostStowagePlan(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Utf8))
            body = reader.ReadToEnd();

        StowagePlan? plan;
        try
        {
            plan = JsonConvert.DeserializeObject<StowagePlan>(body, JsonSettings);
        }
        catch (JsonException ex)
        {
            return Answer(context, 400, new { error = $"Not a stowage plan: {ex.Message}" });
        }

        if (plan is null || string.IsNullOrWhiteSpace(plan.ShipImo))
            return Answer(context, 400, new { error = "Not a stowage plan: shipImo is required." });

        // The ship id becomes part of a file name; characters a file name can't hold are replaced.
        var fileId = string.Concat(plan.ShipImo.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        Directory.CreateDirectory(_dataFolder);
        File.WriteAllText(Path.Combine(_dataFolder, $"stowage-plan-{fileId}.json"), body, Utf8);

        return Answer(context, 200, new
        {
            shipImo = plan.ShipImo,
            covers = plan.Covers.Count,
            cargos = plan.Cargos.Count,
            tanks = plan.Tanks.Count
        });
    }

    private static int Answer(HttpListenerContext context, int status, object content)
    {
        var bytes = Utf8.GetBytes(JsonConvert.SerializeObject(content, JsonSettings));
        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
        return status;
    }
}
