// Stand-in for CommunityToolkit.Maui (not served here): ToObservableCollection as SidePanelNavigation calls it.
using System.Collections.ObjectModel;

namespace CommunityToolkit.Maui.Core.Extensions;

public static class CollectionExtensions
{
    public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) => new(source);
}
