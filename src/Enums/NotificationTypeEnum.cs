/*
 * Notification levels named by colour; numbering starts at 1, so the default value 0 names none of
 * them.
 */
namespace zalvimex.eid.reader.Enums {
    public enum NotificationTypeEnum { Green = 1, Orange = 2, Red = 3 }
}
