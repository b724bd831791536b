// Stands in for the lab's LIMS: a small web service on loopback that holds tables loaded from a data file,
// refuses any user or password but the ones it was started with, and runs the scripts that the plug-in
// names over those tables. Every answer is computed from the tables and the call's arguments.
// Start: dotnet run --project stubs/Lims -- URL USER PASS PAGE_SIZE DATA_FILE
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lims;

public static class LimsServer
{
    /// <summary>The messages handed to the lab's staff, in the order they came.</summary>
    public static readonly List<JToken> Notices = new();

    public static void Main(string[] args) => Start(args[0], args[1], args[2], int.Parse(args[3]), args[4]).WaitForShutdown();

    public static WebApplication Start(string url, string user, string pass, int pageSize, string dataFile)
    {
        var tables = JObject.Parse(File.ReadAllText(dataFile));
        var app = WebApplication.Create();
        app.Urls.Add(url);
        app.MapPost("/{call}/{name?}", async (string call, string? name, HttpRequest request) =>
        {
            var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            if ((string?)body["User"] != user || (string?)body["Pass"] != pass)
                return Results.Text("user or password refused", statusCode: 401);
            JToken? answer;
            lock (tables) answer = Answer(tables, pageSize, call, name, body["Args"]!);
            return answer == null ? Results.Text($"no {call} {name}", statusCode: 404)
                : Results.Text(answer.ToString(Formatting.None), "application/json");
        });
        app.Start();
        return app;
    }

    private static JToken? Answer(JObject tables, int pageSize, string call, string? name, JToken args)
    {
        IEnumerable<JObject> Rows(string table) => tables[table]?.Children<JObject>() ?? Enumerable.Empty<JObject>();
        IEnumerable<JObject> Where(string table, string field, JToken? key) => Rows(table).Where(r => r[field]?.ToString() == key?.ToString());
        // Rows of a table whose field is named by the rows of another table that belong to the test order.
        IEnumerable<JObject> OfOrder(string table, string field, string links, JToken? folderNo)
        {
            var named = Where(links, "folderNo", folderNo).Select(l => l[field]?.ToString()).ToHashSet();
            return Rows(table).Where(r => named.Contains(r[field]?.ToString()));
        }
        IEnumerable<JObject> Page(IEnumerable<JObject> rows, JToken? page) => rows.Skip(((int)page! - 1) * pageSize).Take(pageSize);
        // The update scripts take one JSON string that holds all their arguments.
        IEnumerable<JObject> Updates(string? table, string? keyField)
        {
            var query = JObject.Parse((string)args[0]!);
            table ??= (string)query["tableName"]!;
            keyField ??= (string)query["uniqueKeyField"]!;
            return Page(Rows(table).Where(r => (DateTime)r["ChangedAt"]! > (DateTime)query["hotStamp"]!)
                .OrderBy(r => (DateTime)r["ChangedAt"]!).ThenBy(r => r[keyField]?.ToString()), query["page"]);
        }

        switch (call)
        {
            case "hotstamp": return DateTime.Now;
            case "online": return "online";
            case "report": return Where("Report", "starDoc", args).Select(r => r["content"]).FirstOrDefault() ?? JValue.CreateNull();
            case "inform":
                Notices.Add(args);
                Console.WriteLine("Notice for the lab's staff: " + args.ToString(Formatting.None));
                return "kept";
            case "order":
                var folderNo = (Rows("TestOrder").Max(r => (long?)r["folderNo"]) ?? 0) + 1;
                var order = (JObject)args;
                order.Remove("folderNo");
                order.AddFirst(new JProperty("folderNo", folderNo.ToString()));
                order["ChangedAt"] = DateTime.Now;
                ((JArray)tables["TestOrder"]!).Add(order);
                return folderNo.ToString();
            case "modify":
                // A table's first column is its key.
                var key = Rows(name!).FirstOrDefault()?.Properties().First().Name;
                var row = key == null ? null : Where(name!, key, args[key]).FirstOrDefault();
                if (row == null) return null;
                row.Merge(args);
                row["ChangedAt"] = DateTime.Now;
                return "modified";
        }
        IEnumerable<JObject>? rows = name switch
        {
            "GetUpdateFor" => Updates(null, null),
            "GetUpdatesForTest" => Updates("OrderTest", "orderTestId"),
            "GetFacility" => Where("Facility", "rasClientId", args[0]),
            "GetActiveFacilities" => Page(Where("Facility", "active", true), args[0]),
            "GetContactInfo" => Where("Contact", "contactId", args[0]),
            "GetContactsForFacility" => Page(Where("Contact", "rasClientId", args[0]), args[1]),
            "GetContactsForTestOrder" => OfOrder("Contact", "contactId", "TestOrder", args[0]),
            "GetPatientInfo" => Where("Patient", "patientId", args[0]),
            "GetPatientsForFacility" => Page(Where("Patient", "rasClientId", args[0]), args[1]),
            "GetPatientInsurance" => Where("Insurance", "patientId", args[0]),
            "GetAllTests" => Page(Rows("Test"), args[0]),
            "GetTestInfo" => Where("Test", "testCode", args[0]),
            "GetTestsForOrder" => OfOrder("Test", "testCode", "OrderTest", args[0]),
            "GetTestOrderInfo" => Where("TestOrder", "folderNo", args[0]),
            "GetTestOrdersForFacility" => Page(Where("TestOrder", "rasClientId", args[0]), args[1]),
            "GetTestsForTestOrder" => Where("OrderTest", "folderNo", args[0]),
            "GetReportInfo" => Where("Report", "starDoc", args[0]),
            "GetReportsForTestOrder" => Where("Report", "folderNo", args[0]),
            "GetStaticDataFor" => Where("StaticData", "category", args[0]),
            "GetStaticDataInfo" => Where("StaticData", "code", args[0]),
            _ => null
        };
        return rows == null ? null : new JArray(rows);
    }
}
