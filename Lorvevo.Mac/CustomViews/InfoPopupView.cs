using System;
using AppKit;
using CoreGraphics;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Dimmed overlay with a title, a message and an OK button that removes it.
/// </summary>
public class InfoPopupView : PopupOverlayView {
	private NSTextField _lblTitle;
	private NSTextField _lblMessage;

	public InfoPopupView(CGRect frameRect) : base(frameRect, 240) {
		_lblTitle = AddLabel(new CGRect(20, 180, 400, 39), "BeVietnam-Bold", 24f, false);
		_lblMessage = AddLabel(new CGRect(30, 80, 380, 90), "BeVietnam-Regular", 18f, true);
		AddButton(135, DesktopStrings.ok, BackgroundButton.BackgroundButtonStyle.Primary, (sender, e) => RemoveFromSuperview());
	}

	public void SetTexts(string title, string message) {
		_lblTitle.StringValue = title;
		_lblMessage.StringValue = message;
	}
}
