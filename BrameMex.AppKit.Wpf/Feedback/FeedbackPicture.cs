namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>A picture to send with a feedback report: a name and the PNG bytes.</summary>
public sealed record FeedbackPicture(string Name, byte[] Png);
