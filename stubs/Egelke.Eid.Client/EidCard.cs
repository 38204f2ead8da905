// Stand-in for the Egelke.Eid.Client card-reader library (a device): the card in the virtual
// reader, read from its JSON file.
using System.Text.Json;
using System.Text.Json.Serialization;
using Egelke.Eid.Client.Model;

namespace Egelke.Eid.Client;

public class EidCard : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly string _cardFile;

    public EidCard(string cardFile)
    {
        _cardFile = cardFile;
    }

    public Identity? Identity { get; private set; }
    public Address? Address { get; private set; }
    public byte[]? Picture { get; private set; }

    /// <summary>
    /// Reads identity, address and the picture (base64) from the card file.
    /// </summary>
    public void Open()
    {
        CardFile card;
        try
        {
            card = JsonSerializer.Deserialize<CardFile>(File.ReadAllText(_cardFile), Options)
                ?? throw new ReaderException("The card holds no data");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ReaderException("The card could not be read: " + e.Message);
        }
        Identity = card.Identity;
        Address = card.Address;
        Picture = card.Picture;
    }

    public void Dispose() { }

    private sealed record CardFile(Identity? Identity, Address? Address, byte[]? Picture);
}
