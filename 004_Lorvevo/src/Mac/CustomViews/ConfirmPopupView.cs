using System;
using AppKit;
using CoreGraphics;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Dimmed overlay with a message and No/Yes buttons; either answer removes the overlay and then
/// runs its callback, when there is one.
/// </summary>
public class ConfirmPopupView : NSView {
	private NSTextField _lblMessage;
	private Action _positiveCallback;
	private Action _negativeCallback;

	public ConfirmPopupView(CGRect frameRect) : base(frameRect) {
		WantsLayer = true;
		Layer.BackgroundColor = NSColor.FromDeviceRgba(0, 0, 0, 100).CGColor;

		var box = new NSView(new CGRect((Bounds.Width - 440) / 2, (Bounds.Height - 220) / 2, 440, 220)) {
			WantsLayer = true
		};
		box.Layer.BackgroundColor = NSColor.White.CGColor;
		box.Layer.CornerRadius = 4f;
		AddSubview(box);

		_lblMessage = new NSTextField(new CGRect(30, 80, 380, 110)) {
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

		var btnNo = new BackgroundButton(new CGRect(40, 25, 170, 38));
		btnNo.SetText(DesktopStrings.no);
		btnNo.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
		btnNo.Activated += (sender, e) => Answer(_negativeCallback);
		box.AddSubview(btnNo);

		var btnYes = new BackgroundButton(new CGRect(230, 25, 170, 38));
		btnYes.SetText(DesktopStrings.yes);
		btnYes.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
		btnYes.Activated += (sender, e) => Answer(_positiveCallback);
		box.AddSubview(btnYes);
	}

	public void SetMessage(string message) {
		_lblMessage.StringValue = message;
	}

	public void SetCallbacks(Action positiveCallback, Action negativeCallback) {
		_positiveCallback = positiveCallback;
		_negativeCallback = negativeCallback;
	}

	void Answer(Action callback) {
		RemoveFromSuperview();
		callback?.Invoke();
	}
}
