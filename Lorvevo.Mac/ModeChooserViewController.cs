/*
 * Lets the user choose a transfer mode. ModeChooserView gives the screen a white layer-backed
 * background, and the controller fills its labels and buttons from DesktopStrings and wires four
 * buttons. The two help buttons push HelpVC onto SettingsWindowController and then configure it
 * through Setup with that mode's title, text, image and image size. The manual and automatic
 * buttons call SetViewController with MainTabVC and select tab 1 or tab 0 on it. Every handler
 * shares the IsBusy guard and logs any exception through AppDelegate.Analytics instead of letting
 * it escape.
 */
using System;

using AppKit;

using Foundation;

using Lorvevo.Desktop;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
    [Register("ModeChooserView")]
    public class ModeChooserView : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public ModeChooserView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public ModeChooserView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        private void Initialize()
        {
            // WantsLayer must come first, because Layer only has a backing layer to color once the
            // view is layer-backed.
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.White.CGColor;
        }

        #endregion
    }

    public partial class ModeChooserViewController : BaseViewController
    {
        #region Constructors

        // Called when created from unmanaged code
        public ModeChooserViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public ModeChooserViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public ModeChooserViewController() : base("ModeChooserView", NSBundle.MainBundle)
        {
            Initialize();
        }

        // Shared initialization code
        private void Initialize()
        {
        }

        #endregion

        //strongly typed view accessor
        public new ModeChooserView View
        {
            get
            {
                return (ModeChooserView)base.View;
            }
        }

        #region View lifecycle

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.transfer_mode_title;
            lblManualTitle.StringValue = DesktopStrings.transfer_mode_manual_title;
            lblManualText.StringValue = DesktopStrings.transfer_mode_manual_text;
            lblAutoTitle.StringValue = DesktopStrings.transfer_mode_auto_title;
            lblAutoText.StringValue = DesktopStrings.transfer_mode_auto_text;
            btnSettings.SetText(DesktopStrings.transfer_mode_auto_button);
            btnManual.SetText(DesktopStrings.transfer_mode_manual_button);
            // Handlers are attached once, here in ViewDidLoad, after every label and button text
            // has been filled from DesktopStrings.
            btnSettings.Activated += BtnSettings_Activated;
            btnManual.Activated += BtnManual_Activated;
            btnHelpAuto.Activated += BtnHelpAuto_Activated;
            btnHelpManual.Activated += BtnHelpManual_Activated;
        }

        #endregion

        private void BtnHelpManual_Activated(object sender, EventArgs e)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Setup writes to outlets that exist only once the pushed controller's view is
                // loaded, so it runs after the push, on CurrentViewController. If that controller
                // is not a HelpViewController, the cast throws and the error is logged with no
                // help text set.
                SettingsWindowController.PushViewController("HelpVC");
                ((HelpViewController)SettingsWindowController.CurrentViewController).Setup(DesktopStrings.help_manual_title, DesktopStrings.help_manual_text, "manual_image", 135, 124);
                // MouseExited is called by hand with a null event, so the button's handler has to
                // accept null. If it throws, the exception is caught and logged like any other.
                btnHelpManual.MouseExited(null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.HelpManual", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnHelpAuto_Activated(object sender, EventArgs e)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Same order as the manual help: push first, then Setup. The automatic image is
                // 135 by 70, against 135 by 124 for manual.
                SettingsWindowController.PushViewController("HelpVC");
                ((HelpViewController)SettingsWindowController.CurrentViewController).Setup(DesktopStrings.help_auto_title, DesktopStrings.help_auto_text, "cloud_transfers", 135, 70);
                btnHelpAuto.MouseExited(null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.HelpAuto", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnManual_Activated(object sender, EventArgs e)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Uses SetViewController here, not PushViewController as the help buttons do. Tab
                // 1 of MainTabViewController is then selected for manual transfer.
                SettingsWindowController.SetViewController("MainTabVC");
                ((MainTabViewController)SettingsWindowController.CurrentViewController).SelectTab(1);

                btnManual.MouseExited(null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.Manual", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnSettings_Activated(object sender, EventArgs e)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Same path as the manual button, but selects tab 0.
                SettingsWindowController.SetViewController("MainTabVC");
                ((MainTabViewController)SettingsWindowController.CurrentViewController).SelectTab(0);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.Settings", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
