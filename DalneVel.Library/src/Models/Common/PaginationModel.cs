/*
 * One pager entry: its number, whether it is enabled and whether it is current.
 */
namespace DalneVel.Library.Models.Common;

public class PaginationModel
{
    public int PageNumber { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsCurrent { get; set; }
}
