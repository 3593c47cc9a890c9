/*
 * Builds one row of the transfers collection view for a single FileToTransfer. The row shows a
 * thumbnail, name, size/progress text and status buttons, and for failed transfers an error line
 * and an optional expanded error panel. The row subscribes to the file's PropertyChanged at
 * construction and refreshes its labels on progress changes, while LoadView builds every view from
 * the file's state at that moment. Reload, close and error-info presses are forwarded as events
 * carrying the file; the folder button reveals the file itself. UnHookEvents detaches all handlers
 * the row attaches.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;
using Lorvevo.Mac.CustomViews;
using QuickLookThumbnailing;

namespace Lorvevo.Mac
{
    public class TransferRow : NSCollectionViewItem
    {
        FileToTransfer _ftt;
        /// <summary>
        /// Width used for the root view and the separator; right-side positions come from
        /// View.Frame.Width, which is created from this value.
        /// </summary>
        nfloat _width;

        NSTextField _lblFileName, _lblError, _lblSizeProgress;
        NSImageView _imgThumb, _imgVideo, _imgCheck;
        ImageButton _btnErrorInfo, _btnFolder, _btnClose, _btnReload;
        /// <summary>
        /// Set through SetImageFromCache; it beats every other thumbnail source, but only if it is
        /// set before LoadView runs.
        /// </summary>
        NSImage _cachedImage;

        /// <summary>
        /// Reloaded and ErrorInfoTapped pass the row as sender, while Closed passes the close
        /// button that was pressed.
        /// </summary>
        public event EventHandler<FileToTransfer> Reloaded;
        public event EventHandler<FileToTransfer> Closed;
        public event EventHandler<FileToTransfer> ErrorInfoTapped;

        /// <summary>
        /// The file's PropertyChanged holds a reference to this row, so without this call a
        /// discarded row stays reachable and keeps updating its labels. Each field is null-checked
        /// because buttons exist only after LoadView and only for some statuses.
        /// </summary>
        public void UnHookEvents()
        {
            if (_ftt != null)
            {
                _ftt.PropertyChanged -= Ftt_PropertyChanged;

            }
            if (_btnClose != null)
            {
                _btnClose.Activated -= BtnClose_Activated;
            }
            if (_btnReload != null)
            {
                _btnReload.Activated -= BtnReload_Activated;
            }
            if (_btnFolder != null)
            {
                _btnFolder.Activated -= BtnFolder_Activated;
            }
            if (_btnErrorInfo != null)
            {
                _btnErrorInfo.Activated -= BtnErrorInfo_Activated;
            }
        }

        /// <summary>
        /// Subscribes to the file at construction, before any view exists; a progress change
        /// before LoadView is skipped, as LoadView reads the current progress itself.
        /// </summary>
        public TransferRow(FileToTransfer ftt, nfloat width)
        {
            _ftt = ftt;
            _width = width;

            _ftt.PropertyChanged += Ftt_PropertyChanged;
        }

        public FileToTransfer FileToTransfer { get => _ftt; }

        /// <summary>
        /// Null until LoadView has created the image view; it also has no image while an awaited
        /// thumbnail load is still running.
        /// </summary>
        public NSImage Thumbnail {  get => _imgThumb?.Image; }

        /// <summary>
        /// Only stores the image; LoadView is the sole reader, so calling this after the view is
        /// built changes nothing on screen.
        /// </summary>
        public void SetImageFromCache(NSImage img)
        {
            _cachedImage = img;
        }

        void Ftt_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the size/progress text is tracked here; any other property name is ignored.
            if (e.PropertyName.Equals("SizeAndProgress"))
            {
                // The event can come from any thread, so the AppKit label changes are marshalled
                // to the main thread.
                InvokeOnMainThread(()=>
                {
                    if (_lblSizeProgress == null || _lblFileName == null)
                        return;
                    _lblSizeProgress.StringValue = _ftt.SizeAndProgress;
                    // The name label is resized because the progress text width changed: width =
                    // row width - progress text width - 120. Example: a 400-point row with
                    // 80-point progress text gives a 200-point name label from x 55 to 255, where
                    // the right-aligned progress text starts.
                    _lblFileName.Frame = new CGRect(_lblFileName.Frame.X, _lblFileName.Frame.Y, View.Frame.Width - _lblSizeProgress.FittingSize.Width - 120, 25);

                });
            }
        }

        /// <summary>
        /// Being async void, this returns to AppKit at the first await in the thumbnail branch. The
        /// error line, info button and expanded panel are then added only after the thumbnail
        /// finishes. When no await is reached (cached image or a fixed icon), the whole row is
        /// built before returning.
        /// </summary>
        public override async void LoadView()
        {
            //row height
            int defaultHeight = 56;

            //row vertical pos, to move down lower elements
            int yPos = 0;

            //if we have an expanded error, increase row height
            if (_ftt.ExpandedError)
            {
                // 103 = 10-point margin + 93-point expanded error panel, which sits at the bottom
                // of this unflipped view. All regular content is lifted by this offset, and the
                // row grows to 159, the same height the layout delegate returns for expanded rows.
                yPos = 103;
                defaultHeight += 103;
            }

            //create our custom view
            View = new NSView(new CGRect(0, 0, _width, defaultHeight));

            //create file thumbnail
            _imgThumb = new NSImageView(new CGRect(10, yPos+10, 36, 36));
            _imgThumb.ImageScaling = NSImageScale.AxesIndependently;
            this.View.AddSubview(_imgThumb);

            //create progress label
            _lblSizeProgress = new NSTextField();
            _lblSizeProgress.DrawsBackground = false;
            _lblSizeProgress.Editable = false;
            _lblSizeProgress.Selectable = false;
            _lblSizeProgress.Bezeled = false;
            _lblSizeProgress.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
            _lblSizeProgress.TextColor = LorvevoColors.DarkTextColor;
            _lblSizeProgress.StringValue = _ftt.SizeAndProgress;
            _lblSizeProgress.Alignment = NSTextAlignment.Right;
            // Error rows raise the labels by 10 points (22 instead of 12) to leave room for the
            // error line placed at yPos + 3 beneath them.
            _lblSizeProgress.Frame = new CGRect(55, yPos + (_ftt.Status == FileToTransfer.Error ? 22 : 12), this.View.Frame.Width - 120, 25);
            this.View.AddSubview(_lblSizeProgress);

            //create file name label
            _lblFileName = new NSTextField();
            _lblFileName.DrawsBackground = false;
            _lblFileName.Editable = false;
            _lblFileName.Selectable = false;
            _lblFileName.Bezeled = false;
            _lblFileName.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
            _lblFileName.TextColor = LorvevoColors.DarkTextColor;
            _lblFileName.StringValue = _ftt.FileName.Replace("file://", "");
            View.RemoveAllToolTips();
            _lblFileName.ToolTip = _lblFileName.StringValue;
            _lblFileName.LineBreakMode = NSLineBreakMode.TruncatingTail;
            // Subtracting the progress text's fitting width makes the name stop where the
            // right-aligned progress text begins; Ftt_PropertyChanged recomputes it the same way.
            _lblFileName.Frame = new CGRect(55, yPos + (_ftt.Status == FileToTransfer.Error ? 22 : 12), this.View.Frame.Width - _lblSizeProgress.FittingSize.Width - 120, 25);
            this.View.AddSubview(_lblFileName);

            //create video icon
            if (Utils.IsFileVideo(_ftt.FullPath))
            {
                // Centered over the 36-point thumbnail: 10 + (36 - 19) / 2 = 18.5.
                _imgVideo = new NSImageView(new CGRect(18.5, yPos+18.5, 19, 19));
                _imgVideo.Image = NSImage.ImageNamed("video");
                this.View.AddSubview(_imgVideo);
            }

            //create either a check for finished transfers, or a close button
            if (_ftt.Status == FileToTransfer.Finished)
            {
                // Finished rows get a check mark instead of a close button, so Closed can be
                // raised only for unfinished transfers.
                _imgCheck = new NSImageView(new CGRect(this.View.Frame.Width - 35, yPos + 17.5, 21, 21));
                _imgCheck.Image = NSImage.ImageNamed("transfer_finished");
                this.View.AddSubview(_imgCheck);
            }
            else
            {
                _btnClose = new ImageButton(new CGRect(this.View.Frame.Width - 35, yPos+18, 20, 20));
                _btnClose.SetHighlightColor(LorvevoColors.DarkerHighlightButtonColor);
                _btnClose.SetImage("close");
                _btnClose.Activated += BtnClose_Activated;
                this.View.AddSubview(_btnClose);
            }

            //create reload button, for errors
            if (_ftt.Status == FileToTransfer.Error)
            {
                // Reload and folder share the slot 60 points from the right edge; which one
                // appears depends only on whether the transfer failed.
                _btnReload = new ImageButton(new CGRect(this.View.Frame.Width - 60, yPos+17, 22, 22));
                _btnReload.SetImage("reload_dark");
                _btnReload.SetHighlightColor(LorvevoColors.DarkerHighlightButtonColor);
                _btnReload.Activated += BtnReload_Activated;
                this.View.AddSubview(_btnReload);
            }
            else
            {
                //create go to folder icon button, for normal downloads
                _btnFolder = new ImageButton(new CGRect(this.View.Frame.Width - 60, yPos+17, 21, 22));
                _btnFolder.SetImage("folder");
                _btnFolder.SetHighlightColor(LorvevoColors.DarkerHighlightButtonColor);
                _btnFolder.Activated += BtnFolder_Activated;
                this.View.AddSubview(_btnFolder);
            }

            //create underline
            NSTextField underlineSeparator = new NSTextField();
            underlineSeparator.DrawsBackground = true;
            underlineSeparator.StringValue = string.Empty;
            underlineSeparator.Editable = false;
            underlineSeparator.Selectable = false;
            underlineSeparator.Bezeled = false;
            underlineSeparator.BackgroundColor = LorvevoColors.GrayLineColor;
            // A 1-point line at y 0, the bottom edge of the unflipped view, spanning the full
            // width.
            underlineSeparator.Frame = new CGRect(0, 0, _width, 1);
            this.View.AddSubview(underlineSeparator);

            // Lowercasing makes the icon matches below case-insensitive, and also applies to the
            // raw-extension lookup.
            string ext = System.IO.Path.GetExtension(_ftt.FullPath).ToLower();
            // Priority: cached image, then fixed icons for PDF, AI, PSD, EPS and raw formats, then
            // a remote thumbnail URL, then a QuickLook thumbnail of the local file.
            if (_cachedImage != null)
            {
                _imgThumb.Image = _cachedImage;
            }
            else if (ext.Equals(".pdf"))
            {
                _imgThumb.Image = NSImage.ImageNamed("pdf");
            }
            else if (ext.Equals(".ai"))
            {
                _imgThumb.Image = NSImage.ImageNamed("ai");
            }
            else if (ext.Equals(".psd"))
            {
                _imgThumb.Image = NSImage.ImageNamed("psd");
            }
            else if (ext.Equals(".eps"))
            {
                _imgThumb.Image = NSImage.ImageNamed("eps");
            }
            else if (Utils.RawExtensions.Contains(ext))
            {
                _imgThumb.Image = NSImage.ImageNamed("raw");
            }
            else
            {
                try
                {
                    //downloaded files with a thumb will use the download thumb
                    if (!string.IsNullOrEmpty(_ftt.DownloadThumbUrl))
                    {
                        NSImage img = null;
                        // The image is created from the URL on a pool thread, so the calling
                        // thread is not blocked; the view is only assigned after the await.
                        await Task.Run(() => { img = new NSImage(NSUrl.FromString(_ftt.DownloadThumbUrl)); });
                        _imgThumb.Image = img;
                    }
                    else
                    {
                        //The apple way
                        QLThumbnailGenerationRequest request = new QLThumbnailGenerationRequest(NSUrl.FromFilename(_ftt.FullPath), new CGSize(128, 128), 1.0f, QLThumbnailGenerationRequestRepresentationTypes.Thumbnail);
                        QLThumbnailGeneratorResult thumbnail = await QLThumbnailGenerator.SharedGenerator.GenerateRepresentationsAsync(request);
                        // If QuickLook yields no image, the thumbnail stays empty; only an
                        // exception switches to default_thumb.
                        if (thumbnail?.Arg1?.NSImage != null)
                            _imgThumb.Image = thumbnail.Arg1.NSImage;
                    }
                }
                catch (Exception)
                {
                    // Any exception from either branch falls back to the default thumbnail.
                    _imgThumb.Image = NSImage.ImageNamed("default_thumb");
                }
            }

            //create error message if file has an error
            if (_ftt.Status == FileToTransfer.Error)
            {
                string resultat = _ftt.ErrorMessage;

                // Messages over 36 characters with a '[' after some text are shortened. The text
                // before '[' (minus the character just before it) goes through TruncateText with
                // 27, then a space and everything from '[' onward are appended. Example: with '['
                // at index 30, characters 0 to 28 are truncated and characters 30 onward are kept
                // whole. If '[' is at index 0 or absent, the message is unchanged.
                int index = resultat.IndexOf('[');

                if ((index) > 0 && resultat.Length > 36)
                {
                    resultat = Lorvevo.Utils.TruncateText(_ftt.ErrorMessage.Substring(0, index - 1), 27) + " " + _ftt.ErrorMessage.Substring(index, _ftt.ErrorMessage.Length - index);
                }

                _lblError = new NSTextField();
                _lblError.DrawsBackground = false;
                _lblError.Editable = false;
                _lblError.Selectable = false;
                _lblError.Bezeled = false;
                _lblError.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
                _lblError.TextColor = LorvevoColors.ErrorColor;
                _lblError.StringValue = resultat;
                // Sized to the text's fitting width so the info button can be placed right after
                // the text.
                _lblError.Frame = new CGRect(55, yPos + 3, _lblError.FittingSize.Width, 25);
                this.View.AddSubview(_lblError);

                // x = label start + text width puts the button immediately after the message.
                _btnErrorInfo = new ImageButton(new CGRect(_lblError.Frame.X + _lblError.FittingSize.Width, yPos + 7, 22, 22));
                _btnErrorInfo.SetImage("error_info");
                _btnErrorInfo.SetHighlightColor(LorvevoColors.DarkerHighlightButtonColor);
                _btnErrorInfo.Activated += BtnErrorInfo_Activated;
                this.View.AddSubview(_btnErrorInfo);

            }

            //create expanded error
            if (_ftt.ExpandedError)
            {
                // Fills the band from y 10 to 103 that the 103-point offset reserved, inset 10
                // points on each side.
                NSView errorView = new NSView(new CGRect(10,10,this.View.Frame.Width - 20, 93));
                errorView.WantsLayer = true;
                errorView.Layer.BackgroundColor = LorvevoColors.ErrorColor.CGColor;
                this.View.AddSubview(errorView);

                NSTextField title = new NSTextField();
                title.DrawsBackground = false;
                title.Editable = false;
                title.Selectable = false;
                title.Bezeled = false;
                title.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
                title.TextColor = NSColor.White;
                title.StringValue = _ftt.ErrorMessage;
                title.Alignment = NSTextAlignment.Center;
                title.Frame = new CGRect(10, 60, errorView.Frame.Width - 20, 25);
                errorView.AddSubview(title);

                NSTextField help = new NSTextField();
                help.DrawsBackground = false;
                help.Editable = false;
                help.Selectable = false;
                help.Bezeled = false;
                help.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
                help.TextColor = NSColor.White;
                help.StringValue = DesktopStrings.transfer_window_error_detail;
                help.Alignment = NSTextAlignment.Center;
                help.LineBreakMode = NSLineBreakMode.ByWordWrapping;
                // Help text wraps by word inside a 60-point-high box below the title, which sits
                // at y 60.
                help.Frame = new CGRect(20, 2, errorView.Frame.Width - 40, 60);
                errorView.AddSubview(help);
            }
        }

        void BtnErrorInfo_Activated(object sender, EventArgs e)
        {
            this.ErrorInfoTapped?.Invoke(this, _ftt);
        }

        void BtnClose_Activated(object sender, EventArgs e)
        {
            this.Closed?.Invoke(sender, _ftt);
        }

        void BtnFolder_Activated(object sender, EventArgs e)
        {
            // If the file exists, Finder selects it; otherwise the loop walks up to the nearest
            // existing parent directory and selects that. If no ancestor exists, nothing happens.
            System.IO.FileInfo fo = new System.IO.FileInfo(_ftt.FullPath);
            if (fo.Exists)
            {
                //file exists, highlight file in folder
                NSWorkspace.SharedWorkspace.SelectFile(_ftt.FullPath, _ftt.FullPath);
            }
            else
            {
                //file doesnt exist, highlight closest directory
                System.IO.DirectoryInfo closestDir = fo.Directory;

                // Stops at the root, whose Parent is null.
                while (!closestDir.Exists && closestDir.Parent != null)
                {
                    closestDir = closestDir.Parent;
                }

                if (closestDir.Exists)
                {
                    NSWorkspace.SharedWorkspace.SelectFile(closestDir.FullName, closestDir.FullName);
                }
            }
        }

        void BtnReload_Activated(object sender, EventArgs e)
        {
            this.Reloaded?.Invoke(this, _ftt);
        }
    }
}
