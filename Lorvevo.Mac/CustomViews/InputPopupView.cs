/*
 * Builds a 280-high overlay box with an image, a title, a name box and two buttons. Setup supplies
 * the callback that Create awaits. Each edit of the name sets Create's disabled state. A Create
 * click marks the button as loading, awaits the callback with the typed name and removes the
 * overlay on true. The finally block clears loading even when the callback throws.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Dimmed overlay asking for a name, with an image, a title and Cancel/Create buttons. Create is
/// disabled while the name is empty; the overlay closes when the callback returns true and stays
/// open on false.
/// </summary>
public class InputPopupView : PopupOverlayView {
	public delegate Task<bool> CreateDelegate(string name);

	private NSImageView _imgView;
	private NSTextField _lblTitle;
	private InputTextBox _txtName;
	private BackgroundButton _btnCreate;
	private CreateDelegate _positiveCallback;

	public InputPopupView(CGRect frameRect) : base(frameRect, 280) {
		_imgView = new NSImageView(new CGRect(200, 225, 40, 34));
		Box.AddSubview(_imgView);
		_lblTitle = AddLabel(new CGRect(20, 170, 400, 39), "BeVietnam-Bold", 24f, false);

		_txtName = new InputTextBox(new CGRect(40, 100, 360, 40));
		_txtName.Changed += TxtName_Changed;
		Box.AddSubview(_txtName);
		AddButton(40, DesktopStrings.cancel, BackgroundButton.BackgroundButtonStyle.Secondary, (sender, e) => RemoveFromSuperview());
		_btnCreate = AddButton(230, DesktopStrings.desktop_create, BackgroundButton.BackgroundButtonStyle.Primary, BtnCreate_Activated);
		_btnCreate.IsDisabled = true;
	}

	public void Setup(string title, string placeholder, string imgName, int imgWidth, int imgHeight, CreateDelegate positiveCallback) {
		_lblTitle.StringValue = title;
		_txtName.SetPlaceholder(placeholder);
		_imgView.Image = NSImage.ImageNamed(imgName);
		// Centres the image in the 440-wide box: a 40-wide image gets x = (440 - 40) / 2 = 200,
		// the position set in the constructor.
		_imgView.Frame = new CGRect((440 - imgWidth) / 2, 225, imgWidth, imgHeight);
		_positiveCallback = positiveCallback;
	}

	void TxtName_Changed(object sender, EventArgs e) {
		_btnCreate.IsDisabled = string.IsNullOrEmpty(_txtName.StringValue);
	}

	async void BtnCreate_Activated(object sender, EventArgs e) {
		// The loading check drops clicks that arrive while an earlier callback is still running.
		if (_btnCreate.IsDisabled || _btnCreate.IsLoading) {
			return;
		}
		_btnCreate.IsLoading = true;
		try {
			if (await _positiveCallback(_txtName.StringValue)) {
				RemoveFromSuperview();
			}
		} finally {
			_btnCreate.IsLoading = false;
		}
	}
}
