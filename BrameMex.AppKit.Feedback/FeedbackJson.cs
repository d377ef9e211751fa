using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrameMex.AppKit.Feedback;

/// <summary>How the feedback library writes and reads JSON: on the wire and in its files.</summary>
public static class FeedbackJson
{
    /// <summary>camelCase names, read without regard to case; null values are left out.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The same, written over several lines for a person to read.</summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    /// <summary>The body of a submit request: the report as JSON, in UTF-8.</summary>
    public static byte[] SubmitBody(FeedbackReport report) => JsonSerializer.SerializeToUtf8Bytes(report, Options);

    /// <summary>The report as it will be sent, over several lines, each file shown as its kind and
    /// size instead of its data.</summary>
    public static string Preview(FeedbackReport report)
    {
        var root = JsonNode.Parse(SubmitBody(report))!;
        for (var i = 0; i < report.Attachments.Count; i++)
        {
            var file = report.Attachments[i];
            root["attachments"]![i]!["dataBase64"] = $"({file.ContentType}, {FeedbackClient.Size(file.ByteCount)}, sent in full)";
        }
        return root.ToJsonString(Indented);
    }
}

/// <summary>The kinds of report, and their words.</summary>
public static class FeedbackKinds
{
    public static readonly IReadOnlyList<string> All = new[] { "bug", "feature", "question", "praise", "other" };

    /// <summary>The kind named, in any case; null for a word that is not a kind.</summary>
    public static string? Parse(string? kind) =>
        All.FirstOrDefault(k => string.Equals(k, kind?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The kind as the menu and the window's title say it.</summary>
    public static string Label(string kind) => kind switch
    {
        "bug" => "Report a problem",
        "feature" => "Suggest an idea",
        "question" => "Ask a question",
        "praise" => "Say something nice",
        _ => "Something else",
    };

    /// <summary>The kind in one word, for a list.</summary>
    public static string Short(string kind) => kind switch
    {
        "bug" => "Problem",
        "feature" => "Idea",
        "question" => "Question",
        "praise" => "Praise",
        "other" => "Other",
        _ => kind,
    };
}
