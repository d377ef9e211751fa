using System.Windows.Media;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>One attachment as a row the window shows - a picture with its thumbnail, as the design's
/// caution-box chips show them, or a note: the USER's text.</summary>
public sealed class AttachmentRow(FeedbackAttachment attachment)
{
    public FeedbackAttachment Attachment { get; } = attachment;
    public string Name => Attachment.Name;

    /// <summary>The thumbnail picture, or none - the note is a letter, not a picture.</summary>
    public ImageSource? Thumbnail { get; } = attachment.ContentType == "text/plain"
        ? null
        : FeedbackPictures.Thumbnail(attachment.Bytes);

    /// <summary>What the chip reads under the name: the kind of attachment, and its size.</summary>
    public string Detail
    {
        get
        {
            // Any type other than PNG or JPEG reads as "text", so an unexpected image type would
            // be labelled as text.
            var what = Attachment.ContentType switch
            {
                "image/png" => "PNG picture",
                "image/jpeg" => "JPEG picture",
                _ => "text",
            };
            // The size comes from ByteCount rather than the length of Bytes.
            return what + ", " + FeedbackClient.Size(Attachment.ByteCount);
        }
    }
}
