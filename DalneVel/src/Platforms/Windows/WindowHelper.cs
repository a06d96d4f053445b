namespace DalneVel.Platforms.Windows
{
    public static class WindowHelper
    {
        private const double MinimumWindowWidth = 1024;
        private const double MinimumWindowHeight = 700;

        /// <summary>
        /// Sets up a window after its handler exists: appWindowType, when given, becomes its
        /// title; the minimum layout keeps it from shrinking below 1024 x 700, and a window that
        /// is not resizable keeps its current size.
        /// </summary>
        public static void ConfigureWindowByType(
            this Microsoft.Maui.Controls.Window window,
            string? appWindowType = null,
            bool isMaximized = false,
            bool isMinimumLayoutEnabled = true,
            bool isOverlappedPresenter = true,
            bool isCenterScreen = true,
            bool isResizable = false)
        {
            if (window == null)
                return;

            if (appWindowType != null)
                window.Title = appWindowType;

            if (isMinimumLayoutEnabled)
            {
                window.MinimumWidth = MinimumWindowWidth;
                window.MinimumHeight = MinimumWindowHeight;
            }

            if (!isResizable && !isMaximized && window.Width > 0 && window.Height > 0)
            {
                window.MaximumWidth = window.MinimumWidth = window.Width;
                window.MaximumHeight = window.MinimumHeight = window.Height;
            }
        }
    }
}
