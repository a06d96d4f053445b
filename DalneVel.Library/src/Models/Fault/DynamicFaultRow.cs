namespace DalneVel.Library.Models.Fault;

/// <summary>
/// One table row of event/fault records, one cell per configured column.
/// </summary>
public class DynamicFaultRow
{
    public List<CellVm> Cells { get; } = new();
}

public class CellVm
{
    public string Text { get; set; }

    public double ColWidth { get; set; }
}
