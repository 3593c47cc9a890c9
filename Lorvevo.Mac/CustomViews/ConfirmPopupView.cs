using System;
using AppKit;
using CoreGraphics;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Dimmed overlay with a message and No/Yes buttons; either answer removes the overlay and then
/// runs its callback, when there is one.
/// </summary>
public class ConfirmPopupView : PopupOverlayView {
	private NSTextField _lblMessage;
	private Action _positiveCallback;
	private Action _negativeCallback;

	public ConfirmPopupView(CGRect frameRect) : base(frameRect, 220) {
		_lblMessage = AddLabel(new CGRect(30, 80, 380, 110), "BeVietnam-Regular", 18f, true);
		AddButton(40, DesktopStrings.no, BackgroundButton.BackgroundButtonStyle.Secondary, (sender, e) => Answer(_negativeCallback));
		AddButton(230, DesktopStrings.yes, BackgroundButton.BackgroundButtonStyle.Primary, (sender, e) => Answer(_positiveCallback));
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
