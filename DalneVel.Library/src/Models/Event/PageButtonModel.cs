/*
 * A page button's number and whether it can be pressed.
 */
namespace DalneVel.Library.Models.Event;

public class PageButtonModel
{
    public int PageNumber { get; set; }

    public bool IsEnabled { get; set; }
}
