using CommunityToolkit.Mvvm.ComponentModel;

namespace DalneVel.Library.Json.JModel;

/// <summary>
/// One matrix cell: column Index (1-based) of a matrix row, checked state and the state last read/written.
/// </summary>
public partial class BOAssignment : ObservableObject
{
    public int Index { get; set; }

    [ObservableProperty]
    private bool isChecked;

    public bool OriginalChecked { get; set; }
}
