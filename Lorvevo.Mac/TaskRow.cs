/*
 * Builds and maintains one row of a transfer-task list as a collection view item. LoadView lays
 * out a 75-point-high view with labels, a spinner, a progress bar and play, pause, close and
 * view-files buttons, then UpdateState colours the row by task status. The constructor subscribes
 * to the group's PropertyChanged, and each "Percentage" change runs SetupProgress, which updates
 * labels, progress and spinner on the main thread. SoftRefresh rebinds the row to a newer
 * TransferGroup and moves the subscription to it. Play and pause write the new state to the
 * database and broadcast a queue-updated message, while view-files and close only raise events for
 * the owner.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using AppKit;
using CoreGraphics;
using Lorvevo.Desktop.Messages;
using Lorvevo.Models.Database;

using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using System.Drawing;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
    public class TaskRow : NSCollectionViewItem
    {
        /// <summary>
        /// Raised with this row's group when the view-files button is pressed; the same event
        /// serves both opening and closing, because only the button caption depends on _expanded.
        /// </summary>
        public event EventHandler<TransferGroup> ExpandedFolder;
        /// <summary>
        /// Raised with this row's group when the close button is pressed; this row does nothing
        /// else with the click.
        /// </summary>
        public event EventHandler<TransferGroup> ClosedFolder;
        
        TransferGroup _transferGroup;

        NSTextField _lblPercentage, _lblState, _lblFilesDone;

        NSProgressIndicator _analysingIndicator;

        ProgressBarView _progressView;

        ImageButton _btnPlay, _btnPause;
        TextButton _btnViewFiles;
        ImageButton _btnClose;
        NSImageView _imgWarning;

        /// <summary>
        /// Row width taken from the collection view at construction; it sizes the root view and the
        /// separator line.
        /// </summary>
        nfloat _width;

        /// <summary>
        /// _expanded picks the view-files caption; _last suppresses the bottom separator on the
        /// final row.
        /// </summary>
        bool _expanded, _last;

        UserPreferences _userPrefs;

        /// <summary>
        /// Detaches the group and button handlers so neither keeps calling into this row; it reads
        /// the buttons, so LoadView must have run first.
        /// </summary>
        public void UnHookEvents() {
            _transferGroup.PropertyChanged -= TransferGroup_PropertyChanged;
            _btnPlay.Activated -= BtnPlay_Activated;
            _btnPause.Activated -= BtnPause_Activated;
            _btnViewFiles.Activated -= BtnViewFiles_Activated;
            _btnClose.Activated -= BtnClose_Activated;
        }

        /// <summary>
        /// Rebinds a row that is already built to a fresh TransferGroup. The handler comes off the
        /// old instance first, so the replaced group stops driving this row. Status visuals and
        /// progress are then redrawn, and the buttons keep their existing handlers.
        /// </summary>
        public void SoftRefresh(TransferGroup transferGroup, bool expanded) {
            if (_transferGroup != null) {
                _transferGroup.PropertyChanged -= TransferGroup_PropertyChanged;
            }
            _transferGroup = transferGroup;
            _transferGroup.PropertyChanged += TransferGroup_PropertyChanged;
            _expanded = expanded;
            UpdateState();
            SetupProgress();
        }

        /// <summary>
        /// Returns -1 when no group is set; TasksDataSource only acts on ids greater than zero.
        /// </summary>
        public int GetTaskId() {
            return _transferGroup?.TaskId ?? -1;
        }

        /// <summary>
        /// Only stores state and subscribes to progress changes; no views exist until AppKit calls
        /// LoadView.
        /// </summary>
        public TaskRow(TransferGroup tg, bool expanded, nfloat width, UserPreferences userPrefs, bool last)
        {
            _userPrefs = userPrefs;
            _transferGroup = tg;
            _width = width;
            _expanded = expanded;
            _last = last;

            _transferGroup.PropertyChanged += TransferGroup_PropertyChanged;
        }

        /// <summary>
        /// Only "Percentage" is acted on; status-driven visuals are redrawn only by LoadView and
        /// SoftRefresh through UpdateState.
        /// </summary>
        void TransferGroup_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Percentage"))
            {
                SetupProgress();
            }
        }

        void SetupProgress()
        {
            // Wrapped in InvokeOnMainThread so AppKit views are touched only on the main thread,
            // whichever thread raised the change.
            InvokeOnMainThread(() =>
            {
                // Setting values from LoadView
                _lblFilesDone.StringValue = string.Format("{0} / {1}", _transferGroup.CurrentFileTransferring, _transferGroup.TotalFiles.ToString());
                // The files-done label narrows from 93 to 77 points while analysing. Starting at x
                // 140, it then ends at 217, just left of the 14-point spinner at x 218; at 93
                // points it would reach 233 and cover the spinner.
                _lblFilesDone.Frame = new CGRect((nfloat)140f, (nfloat)10f, _transferGroup.IsAnalysing ? 77 : 93, _lblFilesDone.FittingSize.Height);
                _lblPercentage.StringValue = _transferGroup.Percentage;
                _progressView.SetProgress(_transferGroup.Progress);

                // Both branches check the current Hidden state, so animation starts or stops only
                // on a transition and not on every percentage tick.
                if (_transferGroup.IsAnalysing && _analysingIndicator.Hidden)
                {
                    _analysingIndicator.Hidden = false;
                    _analysingIndicator.StartAnimation(this);
                }
                else if (!_transferGroup.IsAnalysing && !_analysingIndicator.Hidden)
                {
                    _analysingIndicator.Hidden = true;
                    _analysingIndicator.StopAnimation(this);
                }
            });
        }

        /// <summary>
        /// Builds the row in absolute coordinates inside a layer-backed view. Layer backing is
        /// required because UpdateState sets View.Layer.BackgroundColor.
        /// </summary>
        public override void LoadView()
        {
            View = new NSView(new CGRect(0, 0, _width, 75));
            View.WantsLayer = true;

            // Type image
            var img = new NSImageView();
            // The icons differ in height, so the download icon starts 4 points lower: upload spans
            // y 24–52 and download spans y 20–54.
            if (_transferGroup.TransferType == (int)TransferType.Upload)
            {
                img.Image = NSImage.ImageNamed("upload");
                img.Frame = new CGRect(15, 24, 35, 28);
            }
            else
            {
                img.Image = NSImage.ImageNamed("download");
                img.Frame = new CGRect(15, 20, 35, 34);
            }
            View.AddSubview(img);

            // Album name
            string title;
            // Title precedence: automatic folder transfers first, then a whole-project download
            // named from the "space_name" setting, then the task's own name, then a generic
            // manual-transfers label.
            if (_transferGroup.Auto)
            {
                title = DesktopStrings.transfer_folder_folder_prefix + " " + _transferGroup.FolderName;
            }
            else if (_transferGroup.TransferType == (int)TransferType.DownloadProject)
            {
                title = DesktopStrings.download_all_task_name + " " + AppDelegate.AppSettings.Get<string>("space_name", "");
            }
            else if (!string.IsNullOrEmpty(_transferGroup.TaskName))
            {
                title = _transferGroup.TaskName;
            }
            else
            {
                title = DesktopStrings.manual_transfers;
            }
            var lblAlbum = new NSTextField();
            lblAlbum.DrawsBackground = false;
            lblAlbum.StringValue = title;
            lblAlbum.Editable = false;
            lblAlbum.Selectable = false;
            lblAlbum.Bezeled = false;
            lblAlbum.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
            lblAlbum.TextColor = NSColor.White;
            lblAlbum.Frame = new CGRect(63, 50f, 240, lblAlbum.FittingSize.Height);
            View.AddSubview(lblAlbum);

            // Percentage
            _lblPercentage = new NSTextField();
            _lblPercentage.DrawsBackground = false;
            _lblPercentage.StringValue = _transferGroup.Percentage;
            _lblPercentage.Editable = false;
            _lblPercentage.Selectable = false;
            _lblPercentage.Alignment = NSTextAlignment.Right;
            _lblPercentage.Bezeled = false;
            _lblPercentage.Font = NSFont.FromFontName("BeVietnam-Bold", 23);
            _lblPercentage.TextColor = NSColor.White;
            _lblPercentage.Frame = new CGRect(260f, 22f, 70, _lblPercentage.FittingSize.Height);
            View.AddSubview(_lblPercentage);

            // State
            _lblState = new NSTextField();
            _lblState.DrawsBackground = false;
            _lblState.Editable = false;
            _lblState.Selectable = false;
            _lblState.Bezeled = false;
            _lblState.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
            _lblState.TextColor = NSColor.White;
            _lblState.Frame = new CGRect(63f, 10f, 240, _lblState.FittingSize.Height);
            View.AddSubview(_lblState);

            // Files done
            var text = string.Format("{0} / {1}", _transferGroup.CurrentFileTransferring, _transferGroup.TotalFiles.ToString());
            _lblFilesDone = new NSTextField();
            _lblFilesDone.DrawsBackground = false;
            _lblFilesDone.StringValue = text;
            _lblFilesDone.Editable = false;
            _lblFilesDone.Selectable = false;
            _lblFilesDone.Bezeled = false;
            _lblFilesDone.Alignment = NSTextAlignment.Right;
            _lblFilesDone.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
            _lblFilesDone.TextColor = NSColor.White;
            // Same width rule as SetupProgress, so the first layout matches later updates.
            _lblFilesDone.Frame = new CGRect(140f, 10f, _transferGroup.IsAnalysing ? 77 : 93, _lblFilesDone.FittingSize.Height);
            View.AddSubview(_lblFilesDone);

            // Analysing indicator
            _analysingIndicator = new NSProgressIndicator(new CGRect(218f, 10f, 14f, 14f));
            _analysingIndicator.Style = NSProgressIndicatorStyle.Spinning;
            _analysingIndicator.SetCustomColor(NSColor.White);
            // The spinner starts visible and animating only if the group is already analysing;
            // SetupProgress toggles it after that.
            _analysingIndicator.Hidden = !_transferGroup.IsAnalysing;
            View.AddSubview(_analysingIndicator);
            if (_transferGroup.IsAnalysing)
            {
                _analysingIndicator.StartAnimation(this);
            }

            // Close button
            _btnClose = new ImageButton(new CGRect(320f, 50f, 20f, 20f), 4);
            _btnClose.SetImage("close_white");
            _btnClose.Activated += BtnClose_Activated;
            _btnClose.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnClose);

            // View files (add after close due to z-index)
            _btnViewFiles = new TextButton(new CGRect(275f, 5f, 1f, 1f));
            _btnViewFiles.SetUnderline();
            _btnViewFiles.Activated += BtnViewFiles_Activated;
            _btnViewFiles.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnViewFiles);

            // Play
            _btnPlay = new ImageButton(new CGRect(245f, 26f, 20f, 23f), 4);
            _btnPlay.Enabled = true;
            _btnPlay.SetImage("play");
            _btnPlay.Activated += BtnPlay_Activated;
            _btnPlay.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnPlay);

            // Pause
            _btnPause = new ImageButton(new CGRect(245f, 26f, 19f, 23f), 4);
            _btnPause.Enabled = true;
            _btnPause.SetImage("pause");
            _btnPause.Activated += BtnPause_Activated;
            _btnPause.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnPause);

            // Warning image
            _imgWarning = new NSImageView(new CGRect(247f, 30f, 16f, 15f));
            _imgWarning.Image = NSImage.ImageNamed("warning");
            View.AddSubview(_imgWarning);

            // Progress bar
            _progressView = new ProgressBarView(new CGRect(65f, 32f, 167f, 11f));
            View.AddSubview(_progressView);

            // Strong line
            if (!_last)
            {
               // A 1-point text field with a gray background serves as the separator. The view's
               // origin is bottom-left, so y 0 places it along the bottom edge.
               var lblLine = new NSTextField();
                lblLine.DrawsBackground = true;
                lblLine.StringValue = string.Empty;
                lblLine.Editable = false;
                lblLine.Selectable = false;
                lblLine.Bezeled = false;
                lblLine.BackgroundColor = LorvevoColors.GrayLineColor;
                lblLine.Frame = new CGRect(0, 0, _width, 1);
                View.AddSubview(lblLine); 
            }

            // UpdateState touches most of the controls built above, so it must run after all of
            // them exist.
            UpdateState();
        }

        /// <summary>
        /// Maps the task status to the state text, warning and button visibility, background and
        /// progress-bar colours, and the view-files caption.
        /// </summary>
        void UpdateState()
        {
            var text = "";

            var playingOrCompleted = false;
            // Only Playing and CompletedSuccess set the green scheme. Waiting and any unlisted
            // value fall to the default case and show the waiting text.
            switch ((TransferTaskStatus)_transferGroup.Status)
            {
                case TransferTaskStatus.Playing:
                    text = DesktopStrings.transfer_folder_in_progress;
                    playingOrCompleted = true;
                    break;
                case TransferTaskStatus.Paused:
                    text = DesktopStrings.transfer_folder_in_pause;
                    break;
                case TransferTaskStatus.CompletedSuccess:
                    text = DesktopStrings.transfer_folder_finished;
                    playingOrCompleted = true;
                    break;
                case TransferTaskStatus.CompletedError:
                    text = DesktopStrings.transfer_window_completed_error;
                    break;
                default:
                    text = DesktopStrings.transfer_folder_waiting;
                    break;
            }
            _lblState.StringValue = text;
            _imgWarning.Hidden = !(_transferGroup.Status == (int)TransferTaskStatus.CompletedError);
            _btnPause.Hidden = _transferGroup.Status != (int)TransferTaskStatus.Waiting && _transferGroup.Status != (int)TransferTaskStatus.Playing;
            _btnPlay.Hidden = _transferGroup.Status != (int)TransferTaskStatus.Paused;
            // The global "PAUSED" setting overrides the green scheme. For example, a Playing task
            // while PAUSED is true gets the dark background and gray track, though its text still
            // reads in progress.
            playingOrCompleted &= !AppDelegate.AppSettings.Get<bool>("PAUSED", false);
            View.Layer.BackgroundColor = playingOrCompleted ? LorvevoColors.OkColor.CGColor : LorvevoColors.DarkTextColor.CGColor;
            _progressView.SetColors(NSColor.White, playingOrCompleted ? LorvevoColors.DarkTextColor : LorvevoColors.GrayTextColor);
            _progressView.SetProgress(_transferGroup.Progress);

            _btnViewFiles.Setup(_expanded ? DesktopStrings.transfer_folder_close_files : DesktopStrings.transfer_folder_view_files, "BeVietnam-Regular", 11f, NSColor.White);
            // Right-aligns the button 10 points from the row's right edge at y 5, using the width
            // it has for the current caption.
            _btnViewFiles.Frame = new CGRect(View.Frame.Width - _btnViewFiles.Frame.Width - 10, 5, _btnViewFiles.Frame.Width, _btnViewFiles.Frame.Height);
        }

        /// <summary>
        /// async void because it is an AppKit event handler, so exceptions are caught and logged
        /// here instead of escaping. The buttons swap only after the database write completes.
        /// </summary>
        async void BtnPause_Activated(object sender, EventArgs e)
        {
            try
            {
                // An empty email is passed when no preferences were supplied.
                await AppDelegate.Database.SetTransferTaskState(_transferGroup.TaskId, TransferTaskStatus.Paused, _userPrefs?.UserEmail ?? "");
                _btnPlay.Hidden = false;
                _btnPause.Hidden = true;
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                AppDelegate.Analytics.LogEvent("TransfersPausedFolder");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewModel.OnPause", ex);
            }
        }

        /// <summary>
        /// Resuming sets the task to Waiting rather than Playing. Showing pause afterwards matches
        /// UpdateState, which also shows pause for Waiting.
        /// </summary>
        async void BtnPlay_Activated(object sender, EventArgs e)
        {
            try
            {
                await AppDelegate.Database.SetTransferTaskState(_transferGroup.TaskId, TransferTaskStatus.Waiting, _userPrefs?.UserEmail ?? "");
                _btnPlay.Hidden = true;
                _btnPause.Hidden = false;
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                AppDelegate.Analytics.LogEvent("TransfersResumedFolder");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TaskRow.BtnPlay_Activated", ex);
            }
        }

        void BtnViewFiles_Activated(object sender, EventArgs e)
        {
            ExpandedFolder?.Invoke(this, _transferGroup);
        }

        void BtnClose_Activated(object sender, EventArgs e)
        {
            ClosedFolder?.Invoke(this, _transferGroup);
        }
    }
}
