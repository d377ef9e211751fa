using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>
/// One of this PC's reports as My feedback shows it. What changes while it is on screen (the
/// status, the question, the answer being written, the message under it, sending) is raised
/// to the window.
/// </summary>
public sealed class TicketRow : INotifyPropertyChanged
{
    private string _statusLabel = "";
    private string _tone = "";
    private string? _questionText;
    private string _answerText = "";
    private string? _answerMessage;
    private bool _busy;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Ticket { get; init; } = "";
    public string Title { get; init; } = "";
    public string? StatusUrl { get; init; }
    public string Meta { get; init; } = "";
    public bool IsChanged { get; init; }
    public string? VersionLine { get; init; }

    /// <summary>0 when there is no question.</summary>
    public int QuestionId { get; init; }
    public string QuestionHeader { get; init; } = "";

    public string StatusLabel { get => _statusLabel; set => Set(ref _statusLabel, value); }
    public string Tone { get => _tone; set => Set(ref _tone, value); }

    /// <summary>Null once the question is answered or gone; the question's part of the row hides then.</summary>
    public string? QuestionText
    {
        get => _questionText;
        set { Set(ref _questionText, value); Raise(nameof(HasQuestion)); }
    }

    public bool HasQuestion => QuestionText != null;

    public string AnswerText { get => _answerText; set => Set(ref _answerText, value); }
    public string? AnswerMessage { get => _answerMessage; set => Set(ref _answerMessage, value); }

    /// <summary>The files that go with the answer.</summary>
    public ObservableCollection<AnswerFileRow> Files { get; } = new();

    /// <summary>Set while the answer is being sent: the box and its buttons are off meanwhile.</summary>
    public bool Busy
    {
        get => _busy;
        set { Set(ref _busy, value); Raise(nameof(NotBusy)); }
    }

    public bool NotBusy => !Busy;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name!);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>A file that goes with the answer on <see cref="Owner"/>.</summary>
public sealed class AnswerFileRow(TicketRow owner, FeedbackAttachment attachment)
{
    public TicketRow Owner { get; } = owner;
    public FeedbackAttachment Attachment { get; } = attachment;
}
