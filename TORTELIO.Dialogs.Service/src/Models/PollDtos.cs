namespace TORTELIO.Dialogs.Service.Models;

// Опрос с подсчитанными голосами.
public sealed class PollDto
{
    public string Question { get; set; }

    public bool IsAnonymous { get; set; }

    public bool IsMultiple { get; set; }

    public bool IsClosed { get; set; }

    public int TotalVoters { get; set; }

    // Варианты, выбранные смотрящим; null, когда смотрящий не известен.
    public List<long> MyOptionIds { get; set; }

    public List<PollOptionDto> Options { get; set; } = new();
}

public sealed class PollOptionDto
{
    public long Id { get; set; }

    public string Text { get; set; }

    public int Votes { get; set; }

    // В анонимном опросе пуст.
    public List<long> VoterIds { get; set; } = new();
}

public sealed class VoteRequest
{
    public List<long> OptionIds { get; set; } = new();
}
