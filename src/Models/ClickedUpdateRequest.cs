/*
 * Payload posted when a patient activity is clicked or dismissed, carrying flag properties.
 */
namespace zalvimex.eid.reader.Models;

public class ClickedUpdateRequest
{
    public string PatientId { get; set; }
    public string ActivityId { get; set; }
    public Dictionary<string, string> Properties { get; set; }
}
