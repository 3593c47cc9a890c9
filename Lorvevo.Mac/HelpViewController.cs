/*
 * Shows one help page whose content its caller fills in. HelpView gives it a white layer-backed
 * background, and on load HelpViewController only labels and wires the close button. A caller
 * pushes the controller and then calls Setup with a title, text, image name and image size. Close
 * pops it off SettingsWindowController again, under the same IsBusy guard and exception logging as
 * the other screens.
 */
using System;

using AppKit;

using CoreGraphics;

using Foundation;

using Lorvevo.Desktop;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
    [Register("HelpView")]
    public class HelpView : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public HelpView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public HelpView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        private void Initialize()
        {
            // Set before Layer is used, so the view has a backing layer to color.
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.White.CGColor;
        }

        #endregion
    }

    public partial class HelpViewController : BaseViewController
    {
        #region Constructors

        // Called when created from unmanaged code
        public HelpViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public HelpViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public HelpViewController() : base("HelpView", NSBundle.MainBundle)
        {
            Initialize();
        }

        // Shared initialization code
        private void Initialize()
        {
        }

        #endregion

        //strongly typed view accessor
        public new HelpView View
        {
            get
            {
                return (HelpView)base.View;
            }
        }

        #region View lifecycle

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            btnClose.SetText(DesktopStrings.account_close);
            btnClose.Activated += BtnClose_Activated;
        }

        #endregion

        private void BtnClose_Activated(object sender, EventArgs e)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                SettingsWindowController.PopViewController();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("HelpVC.Close", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Needs a loaded view, since it writes to the outlets and reads View.Frame. The image
        /// width and height are used exactly as passed, not read from the image itself.
        /// </summary>
        public void Setup(string title, string text, string imgName, int imgWidth, int imgHeight)
        {
            lblTitle.StringValue = title;
            lblText.StringValue = text;
            Utils.SetLineSpacing(lblText, 4, 17, NSTextAlignment.Center);
            imgHelp.Image = NSImage.ImageNamed(imgName);
            // Centers the image horizontally at a fixed y of 355. For example, in a 600-point-wide
            // view a 135-wide image gets x = (600 - 135) / 2 = 232.5.
            imgHelp.Frame = new CGRect((View.Frame.Width - imgWidth) / 2, (nfloat)355.0, (nfloat)imgWidth, (nfloat)imgHeight);
        }
    }
}
