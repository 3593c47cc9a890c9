/*
 * Hosts the settings window and navigates between storyboard view controllers through static
 * methods that act on the most recently constructed controller. A stack mirrors the navigation:
 * push instantiates a controller and makes it the window content, while pop removes the top,
 * disposes the shown controller and shows the one below. Popups are added as subviews over the
 * current content view. Showing the window centres it and gives the app a regular activation
 * policy; closing it switches back to accessory and raises WindowWillClose.
 */
using System;
using System.Collections.Generic;
using CoreGraphics;
using AppKit;
using Foundation;
using Lorvevo.Mac.CustomViews;
using static Lorvevo.Mac.CustomViews.InputPopupView;

namespace Lorvevo.Mac
{
    [Register ("SettingsWindowController")]
	public partial class SettingsWindowController : NSWindowController, INSWindowDelegate
	{
        /// <summary>
        /// Set by every constructor; all static members use it, so a window controller must exist
        /// before any of them is called.
        /// </summary>
        private static SettingsWindowController instance;
        public event EventHandler WindowWillClose;

        /// <summary>
        /// Static, so it outlives a single window; SetViewController clears it.
        /// </summary>
        private static Stack<NSViewController> ViewControllers = new Stack<NSViewController>();
		public static NSViewController CurrentViewController { get { return instance.ContentViewController; } }

        public static void SetViewController(string vcId)
        {
            ViewControllers.Clear();
            PushViewController(vcId);
        }

        public static void PushViewController(string vcId)
        {
            // The identifier must name a view controller scene in this controller's storyboard.
            var newViewCtl = (NSViewController)instance.Storyboard.InstantiateControllerWithIdentifier(vcId);
            ViewControllers.Push(newViewCtl);

            var window = instance.Window;
            // The frame is saved before and reapplied after changing the content, so the window
            // keeps its size and position instead of fitting the new view.
            CGRect newRect = window.Frame;

            instance.ContentViewController = newViewCtl;
            window.SetFrame(newRect, true);
        }

        public static void PopToRootViewController()
        {
            // Leaves the bottom entry in place; with one entry or none it does nothing.
            while (ViewControllers.Count > 1)
            {
                PopViewController();
            }
        }

        public static void PopViewController()
        {
            if (ViewControllers.Count > 1)
            {
                // The root is never popped, so the window always has content to fall back to.
                ViewControllers.Pop();
                var viewCtl = ViewControllers.Peek();

                var window = instance.Window;

                CGRect newRect = window.Frame;

                instance.ContentViewController.Dispose();
                instance.ContentViewController = viewCtl;
                window.SetFrame(newRect, true);
            }
        }

        public static void ShowConfirmPopup(String message, Action positiveCallback, Action negativeCallback) {
            var popup = new ConfirmPopupView(instance.ContentViewController.View.Bounds);
            popup.SetMessage(message);
            popup.SetCallbacks(positiveCallback, negativeCallback);
            instance.ContentViewController.View.AddSubview(popup);
        }

        public static void ShowInfoPopup(String title, String message) {
            var popup = new InfoPopupView(instance.ContentViewController.View.Bounds);
            popup.SetTexts(title, message);
            instance.ContentViewController.View.AddSubview(popup);
        }

        public static void ShowInputPopup(string title, string placeholder, string imgName, int imgWidth, int imgHeight, CreateDelegate positiveCallback) {
            var popup = new InputPopupView(instance.ContentViewController.View.Bounds);
            popup.Setup(title, placeholder, imgName, imgWidth, imgHeight, positiveCallback);
            instance.ContentViewController.View.AddSubview(popup);
        }

        #region Constructors
        // Called when created from unmanaged code
        public SettingsWindowController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public SettingsWindowController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public SettingsWindowController() : base("SettingsWindow")
        {
            Initialize();
        }

        void Initialize()
        {
            instance = this;
        }

        #endregion

        //strongly typed window accessor
        public new SettingsWindow Window
        {
            get
            {
                return (SettingsWindow)base.Window;
            }
        }

		public override void WindowDidLoad() {
			base.WindowDidLoad();

            string sessionId = AppDelegate.AppSettings.Get<string>("session_id", "");
            string email = AppDelegate.AppSettings.Get<string>("user_email", "");
			
			// A missing session or email means signed out, so the stack is reset to the login
			// screen; otherwise the main tabs are pushed.
			if (String.IsNullOrEmpty(sessionId) || String.IsNullOrEmpty(email))
			{
				// Display LoginView
                SetViewController("LoginVC");
			}
			else {
                PushViewController("MainTabVC");
			}
		}

		public override void ShowWindow(NSObject sender)
		{
			// Centred on the main screen at a fixed size: on a 1440 by 900 screen the origin is
			// (329, 147).
			nfloat width = 782;
            nfloat height = 606;
			nfloat y = (NSScreen.MainScreen.Frame.Height - height) / 2;
            nfloat x = (NSScreen.MainScreen.Frame.Width - width) / 2;;
			
			Window.SetFrame(new CGRect(x,y,width,height), true);
			
			// Regular policy shows the app in the Dock and app switcher while this window is open.
			NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;

			Window.MakeKeyAndOrderFront(this);
			NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
		}

        [Export("windowWillClose:")]
        public void WillClose(NSNotification notification)
        {
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;

            WindowWillClose?.Invoke(this, null);
        }
    }
}
