/*
 * Cursor shapes for the attached Cursor property, where Arrow is the default.
 */
namespace DalneVel.Library.Enum;

public enum CursorIcon
{
    Arrow,
    Hand,
    Pointer
}
