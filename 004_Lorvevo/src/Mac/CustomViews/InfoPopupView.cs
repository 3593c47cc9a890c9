using System;
using AppKit;
using CoreGraphics;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Dimmed overlay with a title, a message and an OK button that removes it.
/// </summary>
public class InfoPopupView : NSView {
	private NSTextField _lblTitle;
	private NSTextField _lblMessage;

	public InfoPopupView(CGRect frameRect) : base(frameRect) {
		WantsLayer = true;
		Layer.BackgroundColor = NSColor.FromDeviceRgba(0, 0, 0, 100).CGColor;

		var box = new NSView(new CGRect((Bounds.Width - 440) / 2, (Bounds.Height - 240) / 2, 440, 240)) {
			WantsLayer = true
		};
		box.Layer.BackgroundColor = NSColor.White.CGColor;
		box.Layer.CornerRadius = 4f;
		AddSubview(box);

		_lblTitle = new NSTextField(new CGRect(20, 180, 400, 39)) {
			Font = NSFont.FromFontName("BeVietnam-Bold", 24f),
			TextColor = LorvevoColors.DarkTextColor,
			Alignment = NSTextAlignment.Center,
			Editable = false,
			Selectable = false,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = false
		};
		box.AddSubview(_lblTitle);

		_lblMessage = new NSTextField(new CGRect(30, 80, 380, 90)) {
			Font = NSFont.FromFontName("BeVietnam-Regular", 18f),
			TextColor = LorvevoColors.DarkTextColor,
			Alignment = NSTextAlignment.Center,
			Editable = false,
			Selectable = false,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = false,
			LineBreakMode = NSLineBreakMode.ByWordWrapping,
			UsesSingleLineMode = false
		};
		box.AddSubview(_lblMessage);

		var btnOk = new BackgroundButton(new CGRect(135, 25, 170, 38));
		btnOk.SetText(DesktopStrings.ok);
		btnOk.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
		btnOk.Activated += (sender, e) => RemoveFromSuperview();
		box.AddSubview(btnOk);
	}

	public void SetTexts(string title, string message) {
		_lblTitle.StringValue = title;
		_lblMessage.StringValue = message;
	}
}
