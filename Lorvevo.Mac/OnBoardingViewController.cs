/*
 * Drives a three-page introduction inside one view. ViewDidLoad shows the first page, and each
 * Next press swaps the title, message, image and image frame for the following page, with _pageIdx
 * tracking which page is showing. When the third page appears, onboarding_shown is recorded in
 * AppDelegate.AppSettings. The press after that pushes ModeChooserVC onto
 * SettingsWindowController. IsBusy lets only one press run at a time.
 */
using System;

using AppKit;

using CoreGraphics;

using Foundation;

using Lorvevo.Desktop;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
    public partial class OnBoardingViewController : BaseViewController
    {
        /// <summary>
        /// Index of the page on screen: 0, 1 or 2. It never goes past 2, so every press on the last
        /// page pushes the mode chooser again.
        /// </summary>
        private int _pageIdx = 0;

        #region Constructors

        // Called when created from unmanaged code
        public OnBoardingViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public OnBoardingViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public OnBoardingViewController() : base("OnBoardingView", NSBundle.MainBundle)
        {
            Initialize();
        }

        // Shared initialization code
        private void Initialize()
        {
        }

        #endregion

        //strongly typed view accessor
        public new OnBoardingView View
        {
            get
            {
                return (OnBoardingView)base.View;
            }
        }

        #region View lifecycle

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.on_boarding_title_1;
            lblMessage.StringValue = DesktopStrings.on_boarding_text_1;
            imgCenter.Image = NSImage.ImageNamed("man_desk_cloud");
            // Each page sets x and width together so the image's middle stays near x 390: 267 +
            // 246/2 = 390 here, and 286 + 211/2 = 391.5 on the later pages.
            imgCenter.Frame = new CGRect(267, 188, 246, 195);
            btnNext.SetText(DesktopStrings.next);
            btnNext.Activated += BtnNext_Activated;
        }

        #endregion

        private void BtnNext_Activated(object sender, EventArgs e)
        {
            if (IsBusy) return;

            // IsBusy is cleared in finally, so an exception on one press cannot leave the button
            // ignoring later presses. Such exceptions are only logged.
            IsBusy = true;
            try
            {
                if (_pageIdx == 0)
                {
                    lblTitle.StringValue = DesktopStrings.on_boarding_title_2;
                    lblMessage.StringValue = DesktopStrings.on_boarding_text_2;
                    imgCenter.Image = NSImage.ImageNamed("manual_image");
                    imgCenter.Frame = new CGRect(286, 188, 211, 195);
                    _pageIdx = 1;
                }
                else if (_pageIdx == 1)
                {
                    lblTitle.StringValue = DesktopStrings.on_boarding_title_3;
                    lblMessage.StringValue = DesktopStrings.on_boarding_text_3;
                    imgCenter.Image = NSImage.ImageNamed("cloud_transfers");
                    imgCenter.Frame = new CGRect(286, 218, 211, 110);
                    _pageIdx = 2;

                    // Saved as soon as the last page appears, before the user presses Next on it.
                    AppDelegate.AppSettings.Set("onboarding_shown", true);
                }
                else
                {
                    SettingsWindowController.PushViewController("ModeChooserVC");
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("OnBoardingViewontroller.Next", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
