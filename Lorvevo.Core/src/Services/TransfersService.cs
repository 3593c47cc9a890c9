using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;

namespace Lorvevo.Services
{
	/// <summary>
	/// Runs the queued uploads and downloads one file at a time, and keeps the queue the transfer
	/// windows show. The host runs Start on a BackgroundWorker and starts it again when it returns,
	/// unless the transfers are paused.
	/// </summary>
	public class TransfersService
	{
		public enum TransfersState
		{
			Idle,
			Sending
		}

		private LorvevoDatabase _db;
		private HasInternetConnection _isConnected;
		private BackupService _backupService;
		private DesktopRestClient _restClient;
		private AnalyticsService _analytics;
		private string _user;
		private CancellationTokenSource _cts;
		private CancellationTokenSource _ctsFile;
		private FileToTransfer _currentFile;

		public TransfersService(LorvevoDatabase db, HasInternetConnection isConnected, BackupService backupService, DesktopRestClient restClient, string user, AnalyticsService analytics)
		{
			_db = db;
			_isConnected = isConnected;
			_backupService = backupService;
			_restClient = restClient;
			_user = user ?? "";
			_analytics = analytics;
			WeakReferenceMessenger.Default.Register<TransfersQueueUpdatedMessage>(this, (r, m) => ReloadQueue().SafeFireAndForget());
		}

		public List<FileToTransfer> FilesToTransfer { get; private set; } = new List<FileToTransfer>();
		public List<TransferGroup> TransferGroups { get; private set; } = new List<TransferGroup>();
		public TransfersState State { get; private set; }
		public double CurrentTransferProgress { get; private set; }

		public event EventHandler StateChanged;
		public event EventHandler ProgressChanged;
		public event EventHandler CurrentTransferProgressChanged;

		public void SetUser(string user)
		{
			_user = user ?? "";
			_ctsFile?.Cancel();
			ReloadQueue().SafeFireAndForget();
		}

		public void SetBackupService(BackupService backupService)
		{
			_backupService = backupService;
		}

		public void Cancel()
		{
			_cts?.Cancel();
			_ctsFile?.Cancel();
		}

		/// <summary>
		/// Returns when the worker or Cancel stops it; waits while offline or while nothing waits.
		/// </summary>
		public async Task Start(BackgroundWorker worker)
		{
			_cts?.Cancel();
			_cts = new CancellationTokenSource();
			var ct = _cts.Token;
			try
			{
				// Once per run: each reload would also drop a task queued a moment before its files.
				await _db.DeleteZombieTransfers(_user);
				// A file left in progress when the app quit waits again, and resumes as a stopped one does.
				foreach (var left in (await _db.GetFilesToTransfer(_user) ?? new List<FileToTransfer>()).Where(x => x.Status == (int)FileToTransferStatus.InProgress))
				{
					left.Status = (int)FileToTransferStatus.Waiting;
					await _db.UpdateFileToTransfer(left);
				}
				while (!ct.IsCancellationRequested && !worker.CancellationPending)
				{
					FileToTransfer file = null;
					if (_isConnected())
					{
						await ReloadQueue();
						var paused = TransferGroups.Where(x => x.Status == (int)TransferTaskStatus.Paused).Select(x => x.TaskId).ToList();
						file = FilesToTransfer.FirstOrDefault(x => x.Status == (int)FileToTransferStatus.Waiting && !paused.Contains(x.TransferTaskId));
					}
					if (file == null)
					{
						SetState(TransfersState.Idle);
						await Task.Delay(1000);
						continue;
					}
					SetState(TransfersState.Sending);
					await Transfer(file, ct);
				}
			}
			catch (Exception ex)
			{
				_analytics?.LogException($"{nameof(TransfersService)}.{nameof(Start)}", ex);
			}
			SetState(TransfersState.Idle);
		}

		/// <summary>
		/// Closes a task that has no waiting or running file left: done, or in error when one of
		/// its files failed. A download task is closed only once its analysis is finished.
		/// </summary>
		public async Task FinishTransferGroupIfNoMore(int transferTaskId)
		{
			try
			{
				var task = await _db.GetTransferTask(transferTaskId, _user);
				if (task.TransferType != (int)TransferType.Upload && !task.AnalysisFinished)
				{
					return;
				}
				var files = (await _db.GetFilesToTransfer(_user))?.Where(x => x.TransferTaskId == transferTaskId).ToList() ?? new List<FileToTransfer>();
				if (files.Any(x => x.Status == (int)FileToTransferStatus.Waiting || x.Status == (int)FileToTransferStatus.InProgress))
				{
					return;
				}
				var status = files.Any(x => x.Status == (int)FileToTransferStatus.Error) ? TransferTaskStatus.CompletedError : TransferTaskStatus.CompletedSuccess;
				await _db.SetTransferTaskState(transferTaskId, status, _user);
			}
			catch (Exception ex)
			{
				_analytics?.LogException($"{nameof(TransfersService)}.{nameof(FinishTransferGroupIfNoMore)}", ex);
			}
			await ReloadQueue();
		}

		public async Task ClearQueues(string user)
		{
			_ctsFile?.Cancel();
			await _db.RemoveAllFilesAndFoldersToTransfer(user);
			FilesToTransfer = new List<FileToTransfer>();
			TransferGroups = new List<TransferGroup>();
			ProgressChanged?.Invoke(this, EventArgs.Empty);
		}

		public async Task ClearTransfersForTask(int taskId, string user)
		{
			if (_currentFile?.TransferTaskId == taskId)
			{
				_ctsFile?.Cancel();
			}
			await _db.RemoveFilesToTransferForTask(taskId, user);
			await _db.RemoveTransferTask(taskId);
			await ReloadQueue();
		}

		private void SetState(TransfersState state)
		{
			if (State != state)
			{
				State = state;
				StateChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Reads the queue again; the file being transferred keeps its object, so its progress
		/// still shows.
		/// </summary>
		private async Task ReloadQueue()
		{
			var files = await _db.GetFilesToTransfer(_user) ?? new List<FileToTransfer>();
			var current = _currentFile;
			var index = current == null ? -1 : files.FindIndex(x => x.Id == current.Id);
			if (index >= 0)
			{
				files[index] = current;
			}
			FilesToTransfer = files;
			TransferGroups = await _db.GetTransferGroups(_user) ?? new List<TransferGroup>();
			ProgressChanged?.Invoke(this, EventArgs.Empty);
		}

		private async Task Transfer(FileToTransfer file, CancellationToken ct)
		{
			_ctsFile = CancellationTokenSource.CreateLinkedTokenSource(ct);
			var fileCt = _ctsFile.Token;
			var group = TransferGroups.FirstOrDefault(x => x.TaskId == file.TransferTaskId);
			_currentFile = file;
			await _db.SetCurrentTransferTask(file.TransferTaskId, _user);
			file.Status = (int)FileToTransferStatus.InProgress;
			await _db.UpdateFileToTransfer(file);
			var auto = group?.Auto == true && _backupService != null;
			if (auto)
			{
				await _backupService.TransferStarted(file, true);
			}
			Action<double> progress = (p) =>
			{
				CurrentTransferProgress = p;
				if (group != null)
				{
					group.CurrentTransferFileProgress = p;
					group.OnPropertyChanged("Percentage");
				}
				CurrentTransferProgressChanged?.Invoke(this, EventArgs.Empty);
			};

			string errorMessage = null;
			bool stopped = false;
			try
			{
				if (!string.IsNullOrEmpty(file.DownloadUrl))
				{
					var result = await _restClient.DownloadWithProgress(file, progress, fileCt);
					stopped = result == null;
					errorMessage = result?.StatusCode == HttpStatusCode.OK ? null : string.IsNullOrEmpty(result?.ErrorMessage) ? DesktopStrings.transfer_window_download_error : result.ErrorMessage;
				}
				else
				{
					var result = await Upload(file, progress, fileCt);
					stopped = result == null;
					errorMessage = result?.Result?.ErrorCode == 0 && (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.Created) ? null : string.IsNullOrEmpty(result?.ErrorMessage) ? DesktopStrings.transfer_window_upload_error : result.ErrorMessage;
				}
			}
			catch (Exception ex)
			{
				_analytics?.LogException($"{nameof(TransfersService)}.{nameof(Transfer)}", ex);
				errorMessage = ex.Message;
			}
			_currentFile = null;
			CurrentTransferProgress = 0;

			// Stopped (cancelled, offline or a multipart part failed): the file waits for the next
			// run, a second later when it was not cancelled.
			if (stopped || fileCt.IsCancellationRequested)
			{
				file.Status = (int)FileToTransferStatus.Waiting;
				await _db.UpdateFileToTransfer(file);
				if (auto)
				{
					await _backupService.TransferStarted(file, false);
				}
				if (!fileCt.IsCancellationRequested)
				{
					await Task.Delay(1000);
				}
				return;
			}
			var success = string.IsNullOrEmpty(errorMessage);
			file.Status = (int)(success ? FileToTransferStatus.Done : FileToTransferStatus.Error);
			file.ErrorMessage = errorMessage;
			await _db.UpdateFileToTransfer(file);
			if (auto)
			{
				await _backupService.TransferFinished(file, success);
			}
			await FinishTransferGroupIfNoMore(file.TransferTaskId);
		}

		/// <summary>
		/// Creates the remote folder and album the file names when it has no album id, opens the
		/// upload and sends the file by the way the server chose.
		/// </summary>
		private async Task<ResponseResultGeneric<UploadResponse>> Upload(FileToTransfer file, Action<double> progress, CancellationToken ct)
		{
			if (!File.Exists(Path.Combine(file.LocalFolderPath ?? "", file.FileName ?? "")))
			{
				return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.NotFound, null, null, DesktopStrings.transfer_window_file_not_found);
			}
			// The folder id is also resolved for a file that has its album, so that TransferFinished
			// stores it on the folder row.
			if (string.IsNullOrEmpty(file.RemoteFolderId) && (file.RemoteFolderPath != null || string.IsNullOrEmpty(file.RemoteAlbumId)))
			{
				file.RemoteFolderId = await _backupService.CreateFolderIfNotExist(file.RemoteFolderPath ?? "", ct);
			}
			if (string.IsNullOrEmpty(file.RemoteAlbumId))
			{
				file.RemoteAlbumId = file.RemoteFolderId == null ? null : await _backupService.CreateAlbumIfNotExist(file.RemoteFolderId, file.RemoteAlbumName, ct);
				if (ct.IsCancellationRequested)
				{
					return null;
				}
				if (string.IsNullOrEmpty(file.RemoteAlbumId))
				{
					return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, DesktopStrings.transfer_window_upload_error);
				}
			}
			// A multipart upload resumes after its parts already sent; any other, and one whose upload
			// id was cleared for a retry, is opened anew.
			if (string.IsNullOrEmpty(file.MultipartUploadInfos) || string.IsNullOrEmpty(file.UploadId))
			{
				var created = await _restClient.CreateUpload(file, true, ct);
				if (ct.IsCancellationRequested)
				{
					return null;
				}
				if (string.IsNullOrEmpty(file.UploadId))
				{
					return created;
				}
				await _db.UpdateFileToTransfer(file);
			}
			ResponseResultGeneric<UploadResponse> result;
			if (!string.IsNullOrEmpty(file.MultipartUploadInfos))
			{
				result = await _restClient.MultipartUploadToS3WithProgress(file, progress, ct);
			}
			else
			{
				result = await _restClient.UploadToS3WithProgress(file, progress, ct);
			}
			// The upload answers with the file's checksum: the file id is asked for by it.
			if (result?.StatusCode == HttpStatusCode.OK && result.Result?.ErrorCode == 0 && !ct.IsCancellationRequested)
			{
				var uploaded = await _restClient.GetUploadedFiles(new List<string> { result.Result.Checksum }, file.RemoteAlbumId, ct);
				file.RemoteFileId = uploaded.Result?.List?.FirstOrDefault()?.Checksum?.FileId;
			}
			return result;
		}
	}
}
