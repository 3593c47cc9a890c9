/*
 * A yes/no confirmation window with a "don't ask again" checkbox that reports the choice through
 * the Answered event. Initialize fills a white content view with a title, two text fields that
 * SetText fills later, a centred checkbox-and-label pair, and No/Yes buttons in the bottom
 * corners; every position comes from the window frame at construction. Yes reports the checkbox
 * state with Accepted true, while No reports false for both, so a refusal is never remembered. The
 * window does not close itself; that is up to the Answered handler.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac.Windows
{
	[Register("PopupWindow")]
	public class PopupWindow : NSWindow
	{
		private NSTextField _lblTitle;
		private NSTextField _lblText;
		private NSTextField _lblText2;
		private BackgroundButton _btnYes;
		private BackgroundButton _btnNo; 
		private CheckBoxButton _cbDontAsk;

		public event EventHandler<PopupAnsweredEventArgs> Answered;

        /// <summary>
        /// Reads the checkbox live, separately from the Answered event; false if the checkbox does
        /// not exist yet.
        /// </summary>
        public bool DontAskAgain => _cbDontAsk?.Checked ?? false;

		public PopupWindow(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		public PopupWindow(CGRect frame, NSWindowStyle style, NSBackingStore store, bool deferCreation) : base(frame, style, store, deferCreation)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public PopupWindow(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		private void Initialize()
		{
			var frameView = new NSView(new CGRect(0, 0, this.Frame.Width, this.Frame.Height));
			frameView.WantsLayer = true;
			frameView.Layer.BackgroundColor = NSColor.White.CGColor;
			this.ContentView = frameView;

			_lblTitle = new NSTextField(new CGRect(0, this.Frame.Height - 60, this.Frame.Width, 42));
			_lblTitle.Font = NSFont.FromFontName("BeVietnam-Bold", 24f);
			_lblTitle.TextColor = LorvevoColors.DarkTextColor;
			_lblTitle.Alignment = NSTextAlignment.Center;
			_lblTitle.Editable = false;
			_lblTitle.Selectable = false;
			_lblTitle.Bordered = false;
			_lblTitle.Bezeled = false;
            _lblTitle.DrawsBackground = false;
            _lblTitle.StringValue = DesktopStrings.confirm;
			frameView.AddSubview(_lblTitle);

			// The main message is a wrapped 90-point-tall band whose top edge is 70 points below
			// the window's top.
			_lblText = new NSTextField(new CGRect(30, this.Frame.Height - 160, this.Frame.Width - 60, 90));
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
			frameView.AddSubview(_lblText);

			// A one-line band in the accent colour; SetText turns a null second text into an empty
			// string, so this band then shows nothing.
			_lblText2 = new NSTextField(new CGRect(30, this.Frame.Height - 130, this.Frame.Width - 60, 30));
			_lblText2.Font = NSFont.FromFontName("BeVietnam-Regular", 18f);
			_lblText2.TextColor = LorvevoColors.OkColor;
			_lblText2.Alignment = NSTextAlignment.Center;
			_lblText2.Editable = false;
			_lblText2.Selectable = false;
			_lblText2.Bordered = false;
			_lblText2.Bezeled = false;
            _lblText2.DrawsBackground = false;
            _lblText2.LineBreakMode = NSLineBreakMode.ByWordWrapping;
            _lblText2.UsesSingleLineMode = false;
			frameView.AddSubview(_lblText2);

			// Created without a frame because its width is known only after the text is set; it is
			// positioned from FittingSize below.
			var dontAskLabel = new NSTextField();
			dontAskLabel.Font = NSFont.FromFontName("BeVietnam-Regular", 18f);
			dontAskLabel.TextColor = LorvevoColors.DarkTextColor;
			dontAskLabel.Alignment = NSTextAlignment.Center;
			dontAskLabel.Editable = false;
			dontAskLabel.Selectable = false;
			dontAskLabel.Bordered = false;
			dontAskLabel.Bezeled = false;
            dontAskLabel.DrawsBackground = false;
            dontAskLabel.LineBreakMode = NSLineBreakMode.ByWordWrapping;
            dontAskLabel.UsesSingleLineMode = false;
            dontAskLabel.StringValue = DesktopStrings.transfer_window_confirm_dont_ask;
            frameView.AddSubview(dontAskLabel);

			// The group width is label width + 5-point gap + 27-point checkbox, centred in the
			// window. Example: a 500-wide window and a 200-wide label give width 232 and x = 134,
			// so the checkbox is at 134 and the label at 166.
			var dontAskWidth = dontAskLabel.FittingSize.Width + 5 + 27;
			var dontAskX = (this.Frame.Width - dontAskWidth) / 2;
			// The label's y and height (H-166, 32) centre it at H-150, close to the checkbox
			// centre at H-149.5, so the two line up.
			dontAskLabel.Frame = new CGRect(dontAskX + 5 + 27, this.Frame.Height - 166, dontAskLabel.FittingSize.Width, 32);

            _cbDontAsk = new CheckBoxButton(new CGRect(dontAskX, this.Frame.Height - 163, 27, 27));
			_cbDontAsk.Checked = false;
			frameView.AddSubview(_cbDontAsk);

			// No sits 40 points from the left edge; Yes at Width - 216 = Width - 40 - 176 mirrors
			// it 40 points from the right.
			_btnNo = new BackgroundButton(new CGRect(40, 20, 176, 38));
			_btnNo.SetText(DesktopStrings.no);
			_btnNo.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
			_btnNo.Activated += No_Activated;
			frameView.AddSubview(_btnNo);

			_btnYes = new BackgroundButton(new CGRect(this.Frame.Width - 216, 20, 176, 38));
			_btnYes.SetText(DesktopStrings.yes);
			_btnYes.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
			_btnYes.Activated += Yes_Activated;
			frameView.AddSubview(_btnYes);
		}

		private void Yes_Activated(object sender, EventArgs e)
		{
			// The checkbox is read at click time, so whatever is ticked when Yes is pressed is
			// what gets reported.
			Answered?.Invoke(this, new PopupAnsweredEventArgs(_cbDontAsk.Checked, true));
		}

		private void No_Activated(object sender, EventArgs e)
		{
			// The checkbox is ignored here, so a remembered answer can only ever be a yes.
			Answered?.Invoke(this, new PopupAnsweredEventArgs(false, false));
		}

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

		/// <summary>
		/// Set the texts before showing the window; Initialize leaves both text fields empty.
		/// </summary>
		public void SetText(string text, string text2)
        {
			_lblText.StringValue = text;
			_lblText2.StringValue = text2 ?? string.Empty;
		}
    }

	/// <summary>
	/// Carries both answers to the Answered handler; the private setters mean the values cannot
	/// change once the event is raised.
	/// </summary>
	public class PopupAnsweredEventArgs : EventArgs
    {
        public bool DontAskAgain { get; private set; }
		public bool Accepted { get; private set; }

		public PopupAnsweredEventArgs(bool dontAskAgain, bool accepted) 
		{
			DontAskAgain = dontAskAgain;
			Accepted = accepted;
		}
    }
}
