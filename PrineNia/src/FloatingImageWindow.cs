/*
 * Shows a copy of another view's images in a separate, reusable window, for example on a second
 * screen. The constructor restores size and position from settings, clamped onto the virtual
 * screen. OpenFromAsync binds overlay visibility to the source view, opens the images, then sorts
 * them and jumps to the source's start index, and stops early if a newer request cancels it.
 * Closing saves the window's geometry and releases the images, but the window is only hidden
 * unless Shutdown was called, so the same instance can be opened again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Peldevio.UI;
using PrineNia.ApplicationServices;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia
{
    /// <summary>
    /// Floating copy for looking at images with secondary screens
    /// </summary>
    public partial class FloatingImageWindow : DialogWindow
    {
        private readonly PrineNiaSettings settings;
        /// <summary>
        /// Token source of the open in progress; it is replaced on each OpenFromAsync call and
        /// disposed when a new open starts or the window closes.
        /// </summary>
        private CancellationTokenSource loading;
        /// <summary>
        /// Set only by Shutdown; while false, OnClosing cancels the close and hides the window
        /// instead.
        /// </summary>
        private bool shutdown;

        internal FloatingImageWindow(PrineNiaSettings settings)
        {
            this.settings = settings;

            InitializeComponent();
            Localization.BindFont(this);
            Localization.SetUseUiFontSize(this, true);

            Point p = settings.GetFloatingPos();
            Width = Math.Clamp(
                settings.GetFloatingWidth(),
                MinWidth, SystemParameters.VirtualScreenWidth);
            // Height is the width plus 30, capped at the work area height; for example, a width of
            // 800 on a 1040-high work area gives 830.
            Height = Math.Min(Width + 30,
                SystemParameters.WorkArea.Height);
            // Keeps the whole window on the virtual screen; for example, with a left edge of 0, a
            // screen width of 3840 and a window width of 800, Left ends up between 0 and 3040.
            Left = Math.Clamp(p.X, SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width);
            Top = Math.Clamp(p.Y, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height);

            ImageViewHost.SetValue(ImageView.MouseSettingsProperty, settings);
        }

        internal async Task OpenFromAsync(ViewWnd source)
        {
            EnImage[] images = source.CopySource.Item1.ToArray();

            int start = source.FloatingStartIndex;
            ImageSortOrder sort = source.SortOrder;
            bool descending = source.SortDescending;

            // Cancels any earlier open, so its pending steps stop before they sort or reposition
            // this view.
            loading?.Cancel();
            loading?.Dispose();
            CancellationTokenSource request = new CancellationTokenSource();
            loading = request;

            foreach (DependencyProperty d in new DependencyProperty[]
                {ImageView.IsTextOverlayVisibleProperty,
                ImageView.IsAnnotationVisibleProperty,
                ImageView.IsRulerVisibleProperty,
                ImageView.IsShutterVisibleProperty})
            {
                BindingOperations.SetBinding(ImageViewHost, d, new Binding()
                {
                    Source = source,
                    Path = new PropertyPath(d),
                    Mode = BindingMode.OneWay,
                });
            }

            Show();
            Activate();

            try
            {
                // The token is checked after each step because a later call, or closing the
                // window, may have cancelled this request in the meantime.
                await ImageViewHost.OpenAsync(images, 1, 1, request.Token);

                if (!request.IsCancellationRequested)
                {
                    await ImageViewHost.SortImagesAsync(sort, descending);
                    if (!request.IsCancellationRequested)
                    {
                        await ImageViewHost.ShowSeriesIndexAsync(start);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Do nothing special here
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        public void Shutdown()
        {
            shutdown = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            settings.SetFloatingPos(new(Left, Top));
            settings.SetFloatingWidth((int)Width);
            settings.SaveUserSettings();

            loading?.Cancel();
            loading?.Dispose();
            loading = null;
            ImageViewHost.CloseImages();
            if (!shutdown)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
    }
}
