namespace TELTATRO.CreateAReport.Data;

using System.Text.Json.Nodes;

/// <summary>Checks a report layout against the columns its query returns.</summary>
public static class CarReportLayout
{
    // Whether the fields the report lays its data out by are still among the columns the query returns,
    // so a stored report is refused rather than left to die half way through applying itself.
    public static IReadOnlyList<string> MissingFields(JsonNode layout, IEnumerable<string> returnedColumns)
    {
        // Matching is ordinal and case-sensitive, so "Amount" does not satisfy a layout naming
        // "amount".
        var have = new HashSet<string>(returnedColumns, StringComparer.Ordinal);
        var missing = new List<string>();
        // A layout that is not a JSON object reports nothing missing.
        if (layout is not JsonObject root)
            return missing;

        void note(string field)
        {
            // Empty names are ignored, and each missing name is listed once, in first-seen order.
            if (!string.IsNullOrEmpty(field) && !have.Contains(field) && !missing.Contains(field))
                missing.Add(field);
        }

        if (root["columns"] is JsonArray columns)
            foreach (var column in columns)
            {
                if (column is not JsonObject entry)
                    continue;
                // Entries without a string "field" are skipped.
                if (entry["field"] is JsonValue named && named.TryGetValue<string>(out var field))
                    note(field);
            }

        // Single fields are named by top-level keys ending in "Field".
        foreach (var (key, node) in root)
            if (key.EndsWith("Field", StringComparison.Ordinal) && node is JsonValue value && value.TryGetValue<string>(out var field))
                note(field);

        return missing;
    }
}
