/*
 * Shows alert popups over the side panel navigation, one at a time. A static flag is set before a
 * popup opens and cleared by any of its OK, Cancel or Close callbacks. While it is set, or when no
 * navigation instance exists, calls return at once, showing nothing and never running the caller's
 * action. Each popup dims the screen with the modal overlay first; the callback hides it, clears
 * the flag, then runs the optional action.
 */
using CommunityToolkit.Maui.Views;

using DalneVel.Views;
using DalneVel.Views.CommonNavigation;

using System;
using System.Threading.Tasks;

namespace DalneVel.Helper {

    public static class DevicePopupHelper {
        /// <summary>
        /// Shared by both methods, so an open device alert also blocks ShowAlertAsync and the
        /// reverse. Only the three popup callbacks reset it.
        /// </summary>
        private static bool _isPopupInProgress = false;

        public static bool IsPopupActive => _isPopupInProgress;

        public static async Task ShowDeviceNotConnectedPopupAsync(Action onAfterPopup = null) {
            if (_isPopupInProgress || SidePanelNavigation.Instance == null)
                return;
            _isPopupInProgress = true;
            var popup = new CustomAlertPopup();
            popup.SetMessage("Device not connected.\nPlease connect to device.", "Alert");
            // The overlay goes up before the popup, and each callback hides it before clearing the
            // flag, so overlay and flag change together.
            SidePanelNavigation.Instance.ShowModalOverlay();

            popup.OkClicked = () => {
                SidePanelNavigation.Instance.HideModalOverlay();
                _isPopupInProgress = false;
                onAfterPopup?.Invoke();
            };
            popup.CancelClicked = () => {
                SidePanelNavigation.Instance.HideModalOverlay();
                _isPopupInProgress = false;
                onAfterPopup?.Invoke();
            };
            popup.ClosedClicked = () => {
                SidePanelNavigation.Instance.HideModalOverlay();
                _isPopupInProgress = false;
                onAfterPopup?.Invoke();
            };
            await SidePanelNavigation.Instance.ShowPopupAsync(popup);
        }

        /// <summary>
        /// Follows the same steps as the device alert, but with the caller's title and message.
        /// </summary>
        public static async Task ShowAlertAsync(string title, string message, Action onAfterPopup = null) {
            if (_isPopupInProgress || SidePanelNavigation.Instance == null)
                return;
            _isPopupInProgress = true;
            var popup = new CustomAlertPopup();
            popup.SetMessage(message, title);
            SidePanelNavigation.Instance.ShowModalOverlay();

            popup.OkClicked = () => {
                SidePanelNavigation.Instance.HideModalOverlay();
                _isPopupInProgress = false;
                onAfterPopup?.Invoke();
            };
            popup.CancelClicked = () => {
                SidePanelNavigation.Instance.HideModalOverlay();
                _isPopupInProgress = false;
                onAfterPopup?.Invoke();
            };
            popup.ClosedClicked = () => {
                SidePanelNavigation.Instance.HideModalOverlay();
                _isPopupInProgress = false;
                onAfterPopup?.Invoke();
            };
            await SidePanelNavigation.Instance.ShowPopupAsync(popup);
        }
    }
}
