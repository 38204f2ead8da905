// Stand-in for the Egelke.Eid.Client card-reader library (a device): the data held on a card.
namespace Egelke.Eid.Client.Model;

public enum Gender { Male, Female }

public class Identity
{
    public string? NationalNr { get; set; }
    public string? FirstNames { get; set; }
    public string? Surname { get; set; }
    public Gender Gender { get; set; }
    public DateTime DateOfBirth { get; set; }
}

public class Address
{
    public string? StreetAndNumber { get; set; }
    public string? Zip { get; set; }
    public string? Municipality { get; set; }
}
