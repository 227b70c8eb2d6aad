// Stand-in for the vendor's online dictionary server, which is not available: answers ZalraTor's
// GET <DictionaryApiUrl>?word=&from=&to= from the small data file data.json beside it.
using System.Text.Json.Nodes;

var dictionaries = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsArray();

var app = WebApplication.Create(args);

app.MapGet("/api/search", (string word, string from, string to) =>
{
    var pair = dictionaries.Where(d => (string?)d!["from"] == from && (string?)d!["to"] == to).ToList();
    if (pair.Count == 0)
    {
        return Results.Json(new { errorCode = 1, errorMessage = $"No dictionary for {from}-{to}", data = Array.Empty<object>() });
    }

    var data = pair
        .Select(d => new { name = (string?)d!["name"], meanings = d!["words"]!.AsObject()
            .FirstOrDefault(w => string.Equals(w.Key, word, StringComparison.OrdinalIgnoreCase)).Value?.DeepClone() })
        .Where(entry => entry.meanings != null);
    return Results.Json(new { errorCode = 0, errorMessage = "", data });
});

app.Run(app.Configuration["urls"] ?? "http://localhost:5057");
