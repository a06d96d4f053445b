// Stand-in for CommunityToolkit.Maui (not served here): Popup, its Closed event and ShowPopupAsync.
// A shown popup is the content of a modal page pushed on top of the page's window, so the host
// sees it as it sees any other page; closing pops that page and completes the awaited result.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Core
{
    public class PopupClosedEventArgs : EventArgs
    {
        public PopupClosedEventArgs(object result, bool wasDismissedByTappingOutsideOfPopup)
        {
            Result = result;
            WasDismissedByTappingOutsideOfPopup = wasDismissedByTappingOutsideOfPopup;
        }

        public object Result { get; }
        public bool WasDismissedByTappingOutsideOfPopup { get; }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        INavigation navigation;
        ContentPage host;
        Task opening;
        TaskCompletionSource<object> result;

        /// <summary>The popup's size; it becomes the view's requested width and height.</summary>
        public Size Size
        {
            get => new(WidthRequest, HeightRequest);
            set
            {
                WidthRequest = value.Width;
                HeightRequest = value.Height;
            }
        }

        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public event EventHandler<PopupClosedEventArgs> Closed;

        internal Task<object> Show(Page page)
        {
            navigation = page.Navigation;
            host = new ContentPage { Content = this, BindingContext = page.BindingContext };
            result = new TaskCompletionSource<object>();
            opening = navigation.PushModalAsync(host, false);
            return result.Task;
        }

        /// <summary>Closes the popup: its page leaves the window, then Closed is raised and the shown task completes with the result.</summary>
        public async void Close(object result = null)
        {
            if (host is null)
                return;
            var page = host;
            host = null;
            await opening;
            if (navigation.ModalStack.LastOrDefault() == page)
                await navigation.PopModalAsync(false);
            Closed?.Invoke(this, new PopupClosedEventArgs(result, false));
            this.result.TrySetResult(result);
        }
    }

    public static class PopupExtensions
    {
        public static Task<object> ShowPopupAsync<TPopup>(this Page page, TPopup popup) where TPopup : Popup => popup.Show(page);
    }
}
