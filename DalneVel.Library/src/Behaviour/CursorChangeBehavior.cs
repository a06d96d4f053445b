using DalneVel.Library.Enum;

namespace DalneVel.Library.Behaviour;

/// <summary>
/// Attached Cursor property; the value is kept on the element (no pointer cursor on this host).
/// </summary>
public static class CursorChangeBehavior
{
    public static readonly BindableProperty CursorProperty =
        BindableProperty.CreateAttached("Cursor", typeof(CursorIcon), typeof(CursorChangeBehavior), CursorIcon.Arrow);

    public static CursorIcon GetCursor(BindableObject view) => (CursorIcon)view.GetValue(CursorProperty);

    public static void SetCursor(BindableObject view, CursorIcon value) => view.SetValue(CursorProperty, value);
}
