/*
 * Manages the transfers window, which drops down beneath the menu bar status item and closes when
 * it loses key status unless a popup is showing. The content controller computes its height and
 * calls SetHeight, which places the window's right edge on the status button's right edge and its
 * top at the top of that button's screen.
 */
using CoreGraphics;
using AppKit;
using Foundation;
using System;
using static Lorvevo.Mac.AppDelegate;

namespace Lorvevo.Mac
{
	[Register ("TransfersWindowController")]
	public partial class TransfersWindowController : NSWindowController, INSWindowDelegate
	{
        /// <summary>
        /// Set by each constructor to the latest instance.
        /// </summary>
        public static TransfersWindowController Instance { get; private set; }
        public event EventHandler WindowWillClose;

        public bool ShowingPopup { get; set; }

        nfloat _height = 450;

        #region Constructors

        // Called when created from unmanaged code
        public TransfersWindowController(IntPtr handle) : base(handle)
		{
            Init();
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public TransfersWindowController(NSCoder coder) : base(coder)
		{
            Init();
		}

		// Call to load from the XIB/NIB file
		public TransfersWindowController() : base("TransfersWindow")
		{
            Init();
		}

        private void Init()
        {
            Instance = this;
        }

        #endregion

        public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}

		[Export("windowDidResignKey:")]
		public void DidResignKey(NSNotification notification)
		{
            // While ShowingPopup is true, losing focus keeps the window open; otherwise it closes
            // like a menu.
            if (!ShowingPopup) {
                Window.Close();
            }
        }

		[Export("windowWillClose:")]
		public void WillClose(NSNotification notification)
		{
            WindowWillClose?.Invoke(this, null);
        }

        public override void ShowWindow(NSObject sender)
        {
            Window.IsMovable = false;

            ((TransfersViewController)ContentViewController).UpdateWindowHeight();

			NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
			Window.MakeKeyAndOrderFront(this);
		}

        public void SetHeight(nfloat newHeight) {
            try
            {
                _height = newHeight;
                nfloat popupWidth = 346;
                var button = AppDelegate.StatusItem?.Button;

                if (button != null) {

                    nfloat windowButtonX = 0;
                    CGRect screenRect, rect;

                    rect = button.ConvertRectToView(button.Bounds, null);
                    screenRect = button.Window?.ConvertRectToScreen(rect) ?? CGRect.Empty;
                    windowButtonX = screenRect.X;

                    // Right-aligns a 346-point-wide placement with the button: a button at screen
                    // x 1200 with width 30 gives x 884.
                    var x = windowButtonX + screenRect.Width - popupWidth;

                    var screen = button.Window?.Screen;

                    // Origin y is the screen top minus the height: a screen spanning 0 to 900 with
                    // height 450 gives y 450, so the window hangs from the top.
                    var y = screen.Frame.Y + screen.Frame.Height - _height;

                    // Only the height and origin change; the width stays the window's current
                    // width.
                    Window?.SetFrame(new CGRect(x, y, Window.Frame.Width, newHeight), true);
                }
            } catch(Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersWindowController.SetHeight", ex);
            }
        }

		//strongly typed window accessor
		new public TransfersWindow Window
		{
			get
			{
				return (TransfersWindow)base.Window;
			}
		}
	}
}
