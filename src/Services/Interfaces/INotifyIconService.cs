/*
 * Contract for changing the tray icon image and its tooltip in one call.
 */
namespace zalvimex.eid.reader.Services.Interfaces;

public interface INotifyIconService
{
    void UpdateIcon(string iconPath, string tooltipText);
}
