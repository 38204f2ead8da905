// Stand-in for the Egelke.Eid.Client card-reader library (a device). It offers one virtual
// reader whose card is the JSON file named by the environment variable EID_CARD_FILE: the card
// is in the reader while that file exists.
namespace Egelke.Eid.Client;

public enum ReaderScope { User }

public class CardEventArgs : EventArgs { }

public class ReaderException : Exception
{
    public ReaderException(string message) : base(message) { }
}

public class Readers
{
    public const string CardFileVariable = "EID_CARD_FILE";
    private const string VirtualReaderName = "Virtual eID reader (" + CardFileVariable + ")";

    private readonly string? _cardFile;
    private FileSystemWatcher? _watcher;

    public event EventHandler<CardEventArgs>? CardInsert;
    public event EventHandler<string>? CardRemove;

    /// <summary>
    /// The virtual reader is present only while EID_CARD_FILE names a file.
    /// </summary>
    public Readers(ReaderScope scope)
    {
        var cardFile = Environment.GetEnvironmentVariable(CardFileVariable);
        _cardFile = string.IsNullOrWhiteSpace(cardFile) ? null : Path.GetFullPath(cardFile);
        List = _cardFile == null ? new List<string>() : new List<string> { VirtualReaderName };
    }

    public List<string> List { get; }

    /// <summary>
    /// Raises CardInsert when the card file appears and CardRemove when it goes.
    /// </summary>
    public void StartListen()
    {
        if (_cardFile == null || _watcher != null)
        {
            return;
        }
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(_cardFile)!, Path.GetFileName(_cardFile));
        _watcher.Created += (s, e) => CardInsert?.Invoke(this, new CardEventArgs());
        _watcher.Deleted += (s, e) => CardRemove?.Invoke(this, VirtualReaderName);
        _watcher.Renamed += (s, e) =>
        {
            if (string.Equals(e.FullPath, _cardFile, StringComparison.Ordinal))
                CardInsert?.Invoke(this, new CardEventArgs());
            else
                CardRemove?.Invoke(this, VirtualReaderName);
        };
        _watcher.EnableRaisingEvents = true;
    }

    public IEnumerable<EidCard> ListCards()
    {
        if (_cardFile != null && File.Exists(_cardFile))
        {
            yield return new EidCard(_cardFile);
        }
    }
}
