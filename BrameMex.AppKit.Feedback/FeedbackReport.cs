using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrameMex.AppKit.Feedback;

/// <summary>The program a report is about: its name as people read it, its id, version and build.</summary>
public sealed record FeedbackProgram(string Name, string Id, string Version, string Build = "");

/// <summary>One report as it is sent: what the user wrote, the program it is about, and what
/// they chose to add.</summary>
public sealed class FeedbackReport
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Program { get; set; } = "";
    public string Version { get; set; } = "";
    public string Build { get; set; } = "";
    /// <summary>The time on this PC when the report was written.</summary>
    public string WrittenAt { get; set; } = "";
    public string? AppType { get; set; }
    public string? Environment { get; set; }
    /// <summary>The ticket of an earlier report this one is about.</summary>
    public string? About { get; set; }
    public string? Email { get; set; }
    public bool AllowContact { get; set; }
    public FeedbackSystem? SystemInfo { get; set; }
    public string? Log { get; set; }
    public JsonObject? License { get; set; }
    public List<FeedbackAttachment> Attachments { get; set; } = new();
    /// <summary>Which try from the outbox this is; 0 when sent straight from the window.</summary>
    public int OutboxAttempt { get; set; }

    public static FeedbackReport For(FeedbackProgram program, string kind, string title, string body) => new()
    {
        Kind = kind, Title = title, Body = body,
        Program = program.Name, Version = program.Version, Build = program.Build,
        WrittenAt = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
    };
}

/// <summary>A picture or a plain text file going with a report or an answer.</summary>
public sealed class FeedbackAttachment
{
    public string Name { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string DataBase64 { get; set; } = "";

    /// <summary>The file's size, worked out from its base64 form without decoding it.</summary>
    [JsonIgnore]
    public long ByteCount =>
        DataBase64.Length / 4 * 3L - (DataBase64.EndsWith("==") ? 2 : DataBase64.EndsWith('=') ? 1 : 0);

    /// <summary>The file itself; a damaged base64 form throws <see cref="FormatException"/>.</summary>
    [JsonIgnore]
    public byte[] Bytes => Convert.FromBase64String(DataBase64);

    /// <summary>What the bytes are: image/png, image/jpeg or text/plain (UTF-8 without control
    /// characters other than tab, line breaks and form feed); null for anything else.</summary>
    public static string? Sniff(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
        try
        {
            var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            return text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r' or '\f')) ? null : "text/plain";
        }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>The file as an attachment, typed by what its bytes are; a file that is not a PNG or
    /// JPEG picture or plain text is refused.</summary>
    public static FeedbackAttachment FromBytes(string name, byte[] bytes) => new()
    {
        Name = name,
        ContentType = Sniff(bytes) ?? throw new FeedbackException("bad_request",
            $"\"{name}\" is not a PNG or JPEG picture or a plain text file.", local: true),
        DataBase64 = Convert.ToBase64String(bytes),
    };
}

/// <summary>The program's licence in the form the service takes: the licence file, and whose
/// it is at which level.</summary>
public sealed record FeedbackLicense(JsonObject File, string Name, string Tier)
{
    /// <summary>Whether licences go with reports at all. On unless the host turns it off.</summary>
    public static bool SendWithReports { get; set; } = true;

    /// <summary>"Ann Example, registered".</summary>
    public string Describe() => $"{Name}, {Tier}";
}

/// <summary>What the service answered to a report.</summary>
public sealed record SubmitResult(string Ticket, string Status, string StatusUrl, bool Priority);

/// <summary>What the service answered to a usage session: how many records it took, and whether
/// it had the batch already.</summary>
public sealed record UsageResult(int Accepted, bool Duplicate);
