// Part of the stand-in for the OpenAI, Azure OpenAI, Anthropic and Ollama APIs: works out each reply
// from the prompt, for the prompts CyroDex sends (SchemaAnalyzerService, ChatOrchestratorService and
// the Migrate page's synonym and table selection).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CyroDex.Stubs.AiStandIn;

public static class Answers
{
    private record Table(string Name, List<(string Name, string Type)> Columns, List<string> References);

    private static readonly HashSet<string> StopWords = ["the", "and", "for", "with", "from", "all", "into", "their", "them", "our", "want", "data", "migrate", "move", "about", "what", "which", "tell", "are", "how"];

    /// <summary>
    /// The real services answer with a language model's output. Here the reply is picked by fixed
    /// markers in the prompt text, is the same every time for the same prompt, and a prompt that
    /// matches no marker gets Chat's reply.
    /// </summary>
    public static string Reply(string system, string user)
    {
        if (user.Contains("=== MIGRATION MAPPINGS TO ANALYZE ===")) return Issues(user);
        if (user.Contains("Current mappings:") && user.Contains("User feedback:")) return Refine(user);
        if (system.Contains("\"expandedTerms\"")) return Synonyms(user);
        if (system.Contains("\"sourceTables\"")) return Tables(user);
        if (system.Contains("\"mappings\"")) return Mappings(user);
        if (user.Contains("Please explain this table mapping:")) return Explain(user);
        return Chat(system, user);
    }

    /// <summary>
    /// Pairs tables, and their columns, whose names match once case, underscores, schema and a
    /// trailing plural "s" are set aside; High when the names are equal, Medium otherwise. Each pair
    /// comes after the pairs whose tables its tables' foreign keys reference; else in prompt order.
    /// </summary>
    private static string Mappings(string prompt)
    {
        var (source, target) = Schemas(prompt);
        var pairs = new List<(Table Source, Table Target, JsonObject Mapping)>();
        var used = new HashSet<Table>();
        foreach (var s in source)
        {
            var t = target.FirstOrDefault(t => Norm(t.Name) == Norm(s.Name));
            if (t == null) continue;
            used.Add(t);
            var columns = s.Columns.Select(c => (c, m: t.Columns.FirstOrDefault(x => Norm(x.Name) == Norm(c.Name)))).Where(p => p.m.Name != null)
                .Select(p => (JsonNode)new JsonObject
                {
                    ["sourceColumn"] = p.c.Name, ["targetColumn"] = p.m.Name, ["confidence"] = Confidence(p.c.Name, p.m.Name),
                    ["reasoning"] = Reason(p.c.Name, p.m.Name), ["transform"] = null, ["defaultValue"] = null
                });
            pairs.Add((s, t, new JsonObject
            {
                ["sourceTable"] = s.Name, ["targetTable"] = t.Name, ["confidence"] = Confidence(Bare(s.Name), Bare(t.Name)),
                ["reasoning"] = Reason(Bare(s.Name), Bare(t.Name)), ["columns"] = new JsonArray(columns.ToArray())
            }));
        }
        bool Refers(Table from, Table to) => from != to && from.References.Any(r => Bare(r).Equals(Bare(to.Name), StringComparison.OrdinalIgnoreCase));
        var mappings = new JsonArray();
        while (pairs.Count > 0)
        {
            // A cycle of references leaves no free pair: the first in prompt order goes next.
            var next = pairs.FirstOrDefault(p => !pairs.Any(q => Refers(p.Source, q.Source) || Refers(p.Target, q.Target)));
            if (next.Mapping == null) next = pairs[0];
            pairs.Remove(next);
            next.Mapping["executionOrder"] = mappings.Count + 1;
            mappings.Add(next.Mapping);
        }
        return new JsonObject
        {
            ["mappings"] = mappings,
            ["unmappedSourceTables"] = Array(source.Where(s => !target.Any(t => Norm(t.Name) == Norm(s.Name))).Select(s => s.Name)),
            ["unmappedTargetTables"] = Array(target.Where(t => !used.Contains(t)).Select(t => t.Name))
        }.ToJsonString();
    }

    /// <summary>
    /// A Warning for each mapped column pair whose types differ.
    /// </summary>
    private static string Issues(string prompt)
    {
        // Only a textual difference between the two type names is flagged, and a pair is skipped
        // when either type is "?"; nothing else in the mappings is checked.
        var issues = new JsonArray();
        var table = "";
        foreach (var line in Lines(prompt))
        {
            if (line.StartsWith("Mapping: ")) table = line.Split(" → ")[^1];
            else if (Regex.Match(line, @"^(\S+) \((.+?)\) → (\S+) \((.+?)\)$") is { Success: true } m
                && m.Groups[2].Value != "?" && m.Groups[4].Value != "?"
                && !m.Groups[2].Value.Equals(m.Groups[4].Value, StringComparison.OrdinalIgnoreCase))
                issues.Add(new JsonObject
                {
                    ["severity"] = "Warning", ["category"] = "DataType", ["affectedTable"] = table, ["affectedColumn"] = m.Groups[3].Value,
                    ["description"] = $"{m.Groups[1].Value} is {m.Groups[2].Value} but {m.Groups[3].Value} is {m.Groups[4].Value}; values may not convert as they are.",
                    ["suggestion"] = $"Convert with CAST({m.Groups[1].Value} AS {m.Groups[4].Value}) and check the values that do not fit."
                });
        }
        return new JsonObject { ["issues"] = issues }.ToJsonString();
    }

    /// <summary>
    /// The current mappings with the feedback's "map A to B" (a source table or column) and "skip A" applied.
    /// </summary>
    private static string Refine(string prompt)
    {
        var mappings = JsonNode.Parse(Between(prompt, "Current mappings:", "User feedback:"))!.AsArray();
        var feedback = Between(prompt, "User feedback:", "Please update the mappings");
        bool Is(JsonNode? node, string key, string name) => node?[key]?.ToString() is { } v && (v.Equals(name, StringComparison.OrdinalIgnoreCase) || Bare(v).Equals(name, StringComparison.OrdinalIgnoreCase));
        // Only the phrases "map A to B" and "skip A" take effect; feedback in any other wording
        // leaves the mappings as they were.
        foreach (Match m in Regex.Matches(feedback, @"\b(?:map\s+(\S+)\s+to\s+(\S+)|skip\s+(\S+))", RegexOptions.IgnoreCase))
        {
            var (name, to) = m.Groups[3].Success ? (m.Groups[3].Value.TrimEnd('.', ',', ';'), null) : (m.Groups[1].Value, m.Groups[2].Value.TrimEnd('.', ',', ';'));
            var table = mappings.FirstOrDefault(t => Is(t, "sourceTable", name));
            var columnLists = mappings.Select(t => t!["columns"]!.AsArray()).ToList();
            if (table != null && to == null) mappings.Remove(table);
            else if (table != null) (table["targetTable"], table["confidence"]) = (to, "Manual");
            else foreach (var columns in columnLists)
                foreach (var column in columns.Where(c => Is(c, "sourceColumn", name)).ToList())
                    if (to == null) columns.Remove(column);
                    else (column!["targetColumn"], column["confidence"]) = (to, "Manual");
        }
        return new JsonObject { ["mappings"] = mappings }.ToJsonString();
    }

    /// <summary>
    /// The description's words, each with its singular and plural.
    /// </summary>
    private static string Synonyms(string prompt)
    {
        var words = Words(Between(prompt, "User's migration description:", "Extract the key"));
        // relatedConcepts is always empty, and the expanded terms come only from adding or
        // removing a plural ending.
        return new JsonObject
        {
            ["originalTerms"] = Array(words),
            ["expandedTerms"] = Array(words.SelectMany(w => new[] { Singular(w), Plural(Singular(w)) }).Distinct()),
            ["relatedConcepts"] = new JsonArray()
        }.ToJsonString();
    }

    /// <summary>
    /// The listed source and target tables whose names contain one of the requirement's terms.
    /// </summary>
    private static string Tables(string prompt)
    {
        var terms = Words(Between(prompt, "User's migration requirement:", "Source database tables").Replace("Expanded search terms (synonyms):", ""))
            .SelectMany(w => new[] { w, Singular(w) }).Distinct().ToList();
        // A table is picked only when one of the terms appears in its name; its columns play no
        // part.
        JsonArray Pick(string list) => Array(list[(list.IndexOf(':') + 1)..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(t => terms.Any(Bare(t).ToLowerInvariant().Contains)));
        var source = Pick(Between(prompt, "Source database tables", "Target database tables"));
        var target = Pick(Between(prompt, "Target database tables", "Which tables"));
        return new JsonObject
        {
            ["sourceTables"] = source, ["targetTables"] = target,
            ["reasoning"] = $"Tables whose names contain one of: {string.Join(", ", terms)}."
        }.ToJsonString();
    }

    private static string Explain(string prompt)
    {
        string Field(string key) => Regex.Match(prompt, key + @":[ \t]*(.*)").Groups[1].Value.Trim();
        var (source, target) = (Field("Source Table"), Field("Target Table"));
        var columns = Regex.Matches(prompt, @"^\s*(\S+) → (\S+)( \(transform: .*\))?\s*$", RegexOptions.Multiline);
        var transforms = columns.Count(c => c.Groups[3].Success);
        // The explanation is built from the prompt's own fields and arrow lines. Names that match
        // once normalized get the name reason, and any other pair gets a fixed sentence.
        return $"{source} is mapped to {target} with {Field("Confidence")} confidence: "
            + (Norm(source) == Norm(target) ? Reason(Bare(source), Bare(target)).ToLowerInvariant() : "the names differ, so the pairing rests on the tables' content")
            + $". {columns.Count} column(s) carry over: {string.Join(", ", columns.Select(c => $"{c.Groups[1].Value} → {c.Groups[2].Value}"))}. "
            + (transforms > 0 ? $"{transforms} of them need a transform; check those values before running." : "None needs a transform.");
    }

    /// <summary>
    /// Names the schema tables the user's message mentions, from the schemas in the system prompt.
    /// </summary>
    private static string Chat(string system, string user)
    {
        var (source, target) = Schemas(system);
        // The question itself is never answered: the reply repeats it and names the tables it
        // mentions, or lists all the tables when it mentions none.
        if (source.Count + target.Count == 0) return $"You asked: \"{user}\". I hold no schemas yet; start the analysis to load them.";
        var words = Words(user).Select(Norm).ToHashSet();
        var named = source.Select(t => (Table: t, Side: "source")).Concat(target.Select(t => (Table: t, Side: "target")))
            .Where(x => words.Contains(Norm(x.Table.Name))).ToList();
        return named.Count == 0
            ? $"You asked: \"{user}\". That names none of the tables; the source has {string.Join(", ", source.Select(t => t.Name))} and the target has {string.Join(", ", target.Select(t => t.Name))}."
            : $"You asked about {string.Join("; ", named.Select(x => $"{x.Table.Name} in the {x.Side} ({x.Table.Columns.Count} columns: {string.Join(", ", x.Table.Columns.Select(c => $"{c.Name} {c.Type}"))})"))}.";
    }

    /// <summary>
    /// Reads the source and target tables from either schema form: the full one ("Table: name (n rows)",
    /// "    - Column: type ...", "    - column → table.column") or SchemaSummarizer's ("[name] (n rows)",
    /// "  - Column: type ...", "  FK: column->table, ...").
    /// </summary>
    private static (List<Table> Source, List<Table> Target) Schemas(string text)
    {
        List<Table> source = [], target = [];
        List<Table>? side = null;
        foreach (var line in Lines(text))
        {
            if (line.StartsWith("===")) side = line.Contains("SOURCE DATABASE") ? source : line.Contains("TARGET DATABASE") ? target : null;
            else if (side == null) continue;
            else if (line.StartsWith("Table: ")) side.Add(new(line[7..].Split(" (")[0], [], []));
            else if (line.StartsWith('[') && !line.StartsWith("[...") && line.Contains(']')) side.Add(new(line[1..line.IndexOf(']')], [], []));
            else if (side.Count == 0) continue;
            else if (line.StartsWith("- ") && line.Contains(" → "))
                side[^1].References.Add(line[(line.IndexOf(" → ") + 3)..line.LastIndexOf('.')]);
            else if (line.StartsWith("FK: "))
                side[^1].References.AddRange(line[4..].Split(", ").Select(r => r[(r.IndexOf("->") + 2)..]));
            else if (line.StartsWith("- ") && line.IndexOf(": ") is > 2 and var i)
                side[^1].Columns.Add((line[2..i], line[(i + 2)..].Split(' ')[0]));
        }
        return (source, target);
    }

    private static IEnumerable<string> Lines(string text) => text.Split('\n').Select(l => l.Trim());
    private static string Between(string text, string start, string end)
    {
        var from = text.IndexOf(start) + start.Length;
        var to = text.IndexOf(end, from);
        return text[from..(to < 0 ? text.Length : to)];
    }
    private static List<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), "[a-z0-9_]+").Select(m => m.Value).Where(w => w.Length > 2 && !StopWords.Contains(w)).Distinct().ToList();
    private static string Bare(string name) => name[(name.LastIndexOf('.') + 1)..];
    private static string Norm(string name) => Singular(Bare(name).Replace("_", "").ToLowerInvariant());
    private static string Singular(string w) => w.EndsWith("ies") && w.Length > 4 ? w[..^3] + "y" : w.EndsWith('s') && !w.EndsWith("ss") && w.Length > 1 ? w[..^1] : w;
    private static string Plural(string w) => w.EndsWith('y') ? w[..^1] + "ies" : w + "s";
    private static string Confidence(string a, string b) => a == b ? "High" : "Medium";
    private static string Reason(string a, string b) => a == b ? "Names are equal" : "Names match apart from case, underscores or a plural ending";
    private static JsonArray Array(IEnumerable<string> items) => new(items.Select(i => (JsonNode)i).ToArray());
}
