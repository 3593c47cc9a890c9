/*
 * A window that tells the user an update is required and offers one button to install it.
 * Initialize replaces the content view with a white view and lays out a title, wrapped body text
 * and a primary BackgroundButton, all from the window frame at construction. Pressing the button
 * downloads the installer package to the temp folder, opens it and terminates the app. IsBusy and
 * the button's loading state stop repeated clicks while the download runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using ObjCRuntime;

namespace Lorvevo.Mac.Windows
{
	public class ForceUpdateWindow : NSWindow
	{
		private NSTextField _lblTitle;
		private NSTextField _lblText;
        private BackgroundButton _btnUpdate;

        private bool IsBusy { get; set; }

		public ForceUpdateWindow(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		public ForceUpdateWindow(CGRect frame, NSWindowStyle style, NSBackingStore store, bool deferCreation) : base(frame, style, store, deferCreation)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public ForceUpdateWindow(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		private void Initialize()
		{
			// Child frames use non-flipped coordinates taken from the window frame at this moment:
			// the title's bottom edge is 60 points below the top, and the body text sits 70 points
			// above the bottom.
			var frameView = new NSView(new CGRect(0, 0, this.Frame.Width, this.Frame.Height));
			frameView.WantsLayer = true;
			frameView.Layer.BackgroundColor = NSColor.White.CGColor;
			this.ContentView = frameView;

			_lblTitle = new NSTextField(new CGRect(0, this.Frame.Height - 60, this.Frame.Width, 39));
			_lblTitle.Font = NSFont.FromFontName("BeVietnam-Bold", 24f);
			_lblTitle.TextColor = LorvevoColors.DarkTextColor;
			_lblTitle.Alignment = NSTextAlignment.Center;
			_lblTitle.Editable = false;
			_lblTitle.Selectable = false;
			_lblTitle.Bordered = false;
			_lblTitle.Bezeled = false;
            _lblTitle.DrawsBackground = false;
            _lblTitle.StringValue = DesktopStrings.force_update_title;
			frameView.AddSubview(_lblTitle);

			_lblText = new NSTextField(new CGRect(30, 70, this.Frame.Width - 60, 80));
			_lblText.Font = NSFont.FromFontName("BeVietnam-Regular", 18f);
			_lblText.TextColor = LorvevoColors.DarkTextColor;
			_lblText.Alignment = NSTextAlignment.Center;
			_lblText.Editable = false;
			_lblText.Selectable = false;
			_lblText.Bordered = false;
			_lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
			_lblText.LineBreakMode = NSLineBreakMode.ByWordWrapping;
            _lblText.UsesSingleLineMode = false;
            _lblText.StringValue = DesktopStrings.force_update_text;
			frameView.AddSubview(_lblText);

			// Centres the 176-wide button: in a 400-wide window x = (400 - 176) / 2 = 112.
			_btnUpdate = new BackgroundButton(new CGRect((this.Frame.Width - 176) / 2, 20, 176, 38));
            _btnUpdate.SetText(DesktopStrings.account_update);
            _btnUpdate.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
			_btnUpdate.Activated += Update_Activated;
			frameView.AddSubview(_btnUpdate);
		}

		private async void Update_Activated(object sender, EventArgs e)
        {
			// A click that arrives while a download is still running does nothing.
			if (IsBusy)
			{
				return;
			}

			IsBusy = true;
			_btnUpdate.IsLoading = true;

			try
			{
                // Every attempt writes to the same file name in the temp folder.
                var installerPath = Path.Combine(Path.GetTempPath(), "Lorvevo.Mac.pkg");

                using (WebClient client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(Utils.AppInstallerUrl, installerPath);

                    // The installer is opened, and the app quits, only when the downloaded file is
                    // actually on disk; otherwise the window stays as it is.
                    if (new FileInfo(installerPath).Exists)
                    {
                        // Launches the system open command on the package as a separate process.
                        Process.Start("open", installerPath);

                        // Switches to the accessory activation policy, which hides the Dock icon,
                        // before asking the app to terminate.
                        NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;

                        NSApplication.SharedApplication.Terminate(this);
                    }
                }
            }
            catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("AccountViewController.Update", ex);
			}
			finally
			{
				// Runs after success, failure or a missing file, so the button can be pressed
				// again if the app is still running.
				_btnUpdate.IsLoading = false;
				IsBusy = false;
			}
		}

		/// <summary>
		/// Returning true lets this window take key and main status even when its style would not
		/// allow that by default.
		/// </summary>
		public override bool CanBecomeKeyWindow
		{
			get
			{
				return true;
			}
		}

		public override bool CanBecomeMainWindow
		{
			get
			{
				return true;
			}
		}
	}
}
