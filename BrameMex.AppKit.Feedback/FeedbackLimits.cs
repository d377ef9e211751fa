/*
 * Holds the limits and report kinds a feedback server accepts; Contract supplies a filled-in set
 * of these values.
 */
namespace BrameMex.AppKit.Feedback;

/// <summary>
/// What the server accepts.
/// </summary>
public sealed class FeedbackLimits
{
    public bool Ok { get; set; }
    public int Api { get; set; }
    public List<string> Kinds { get; set; } = new();
    public int MaxBodyBytes { get; set; }
    public long MaxAttachmentBytes { get; set; }
    public int MaxAttachments { get; set; }
    public int MinClientApi { get; set; }

    /// <summary>
    /// Each read builds a new instance and copies the kinds with ToList, so editing one result
    /// leaves FeedbackKinds.All and later reads unchanged. The byte limits are 64 KiB for the body
    /// and 5 MiB per attachment.
    /// </summary>
    public static FeedbackLimits Contract => new()
    {
        Ok = true,
        Api = 1,
        Kinds = FeedbackKinds.All.ToList(),
        MaxBodyBytes = 65536,
        MaxAttachmentBytes = 5242880L,
        MaxAttachments = 3,
        MinClientApi = 1
    };
}
