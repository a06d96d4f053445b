// Stand-in for CommunityToolkit.Maui (not served here): the popup service types MauiProgram registers.
// Nothing in the app asks the service for anything, so they carry no members.
namespace CommunityToolkit.Maui.Core
{
    public interface IPopupService
    {
    }
}

namespace CommunityToolkit.Maui
{
    public class PopupService : CommunityToolkit.Maui.Core.IPopupService
    {
    }
}
