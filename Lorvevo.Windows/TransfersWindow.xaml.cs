/*
 * Shows the transfers list in a window whose placement must be set through SetDesiredPosition
 * before the window is shown. OnSourceInitialized applies that placement once the native handle
 * exists, then hands the window and the on-top flag to its view model. While open, the window
 * scrolls the list to any item sent with "SCROLL_TRANSFERS_TO_ITEM"; on closing it unsubscribes
 * and asks the view model to clean up.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Lorvevo.Windows.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows
{
    /// <summary>
    /// Logique d'interaction pour TransfersWindow.xaml
    /// </summary>
    public partial class TransfersWindow
    {
        /// <summary>
        /// Placement held from SetDesiredPosition until the native handle exists; all are zero if
        /// it was never called.
        /// </summary>
        private double _desiredLeft;
        private double _desiredTop;
        private double _desiredWidth;
        private double _desiredHeight;
        private bool _onTop;

        [DllImport("User32.dll", SetLastError = true)]
        static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        public TransfersWindow()
        {
            InitializeComponent();

            WeakReferenceMessenger.Default.Register<ScrollTransfersToItemMessage>(this, (r, m) => {
                lvFiles.ScrollIntoView(m.Value);
            });
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            // Removes the subscription so a closed window no longer reacts to scroll messages.
            WeakReferenceMessenger.Default.Unregister<ScrollTransfersToItemMessage>(this);

            if (DataContext is TransfersViewModel viewModel) {
                viewModel.CleanUpdatedGroups();
            }
        }

        /// <summary>
        /// Height comes before width in the parameters; the values are only stored here and applied
        /// in OnSourceInitialized.
        /// </summary>
        public void SetDesiredPosition(double left, double top, double height, double width, bool onTop)
        {
            _desiredLeft = left;
            _desiredTop = top;
            _desiredWidth = width;
            _desiredHeight = height;
            _onTop = onTop;
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);

            var wih = new WindowInteropHelper(this);

            // The doubles are truncated to whole pixels, for example 100.7 becomes 100;
            // DataContext must be a TransfersViewModel, or the cast on the next line throws.
            MoveWindow(wih.Handle, (int)_desiredLeft, (int)_desiredTop, (int)_desiredWidth, (int)_desiredHeight, false);
            ((TransfersViewModel) DataContext).SetWindow(this, _onTop);        
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Forces the normal state once loaded, so the window is neither minimized nor
            // maximized at its placed size.
            WindowState = WindowState.Normal;
        }
    }
}
