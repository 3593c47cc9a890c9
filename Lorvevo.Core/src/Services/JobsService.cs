/*
 * Runs a polling loop that takes the user's next queued job from the database, hands it to the
 * backup service and removes it, pausing a second whenever there is no connection or no job. Start
 * cancels any loop started earlier through the shared token source, so an older loop stops at its
 * next check.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Database;
using Lorvevo.Models.Database;

namespace Lorvevo.Services
{
	public class JobsService
	{
		private CancellationTokenSource _ctsJobs;
		private LorvevoDatabase _db;
		private BackupService _backupService;
		private HasInternetConnection _isConnected;
		private AnalyticsService _analyticsService;
		private UserPreferences _userPrefs;

		public JobsService(LorvevoDatabase db, HasInternetConnection IsConnected, BackupService backupService, AnalyticsService analyticsService, UserPreferences userPrefs)
		{
			_db = db;
			_backupService = backupService;
			_analyticsService = analyticsService;
			_isConnected = IsConnected;
			_userPrefs = userPrefs;
		}

		public async Task Start(BackgroundWorker worker)
		{
			_ctsJobs?.Cancel();
			_ctsJobs = new CancellationTokenSource();
			CancellationToken ct = _ctsJobs.Token;

			while (!ct.IsCancellationRequested && !worker.CancellationPending)
			{
				if (_isConnected())
				{
					var job = await _db.GetNextJob(_userPrefs.UserEmail);
					if (job != null)
					{
						try
						{
							await _backupService.ExecuteJob(job);
						}
						catch (Exception ex)
						{
							_analyticsService?.LogException("JobsService.ExecutingJob", ex);
						}
						// The job is removed even when ExecuteJob throws, so a failing job is
						// logged once and not retried.
						await _db.RemoveJob(job.Id);
					}
					else
					{
						await Task.Delay(1000);
					}
				}
				else
				{
					await Task.Delay(1000);
				}
			}
		}
	}
}
