namespace DalneVel.Views.CommonNavigation;

public partial class SidePanelNavigation
{
    private sealed partial class SidePanelState
    {
        public SidePanelState()
        {
        }
    }

    // Method to invalidate the collections and force the rebinding
    private void InvalidateCollections()
    {
        // Create a copy of the items and remove the original items to rebind

        var listItemsCopy = SidePanelItemList.ItemsSource;

        // Clearing the source first makes the control drop its generated items, so reassigning the
        // same collection rebuilds every row; assigning it again directly would not refresh.
        SidePanelItemList.ItemsSource = null;

        SidePanelItemList.ItemsSource = listItemsCopy;
    }
}
