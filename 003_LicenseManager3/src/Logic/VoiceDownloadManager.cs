/*
 * Queues voice downloads and runs them one at a time on a single background worker that is started
 * the first time StartDownload is called. StartDownload adds the voice to a synchronized queue and
 * signals an AutoResetEvent. The worker wakes, drains the queue by awaiting
 * DownloadMethod.PerformDownloadVoice for each voice, then waits again. The download method
 * reports back through the explicit IVoiceDownloadManager callbacks, which raise the public
 * events.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Logic
{
	public class VoiceDownloadManager : IVoiceDownloadManager
	{
		public ILogging Log { get; set; }

		public IVoiceDownloadMethod DownloadMethod { get; set; }


		public event EventHandler<VoiceDownloadProgressArgs> VoiceDownloadProgress;

		public event EventHandler<VoiceDownloadErrorArgs> VoiceDownloadFailed;

		/// <summary>
		/// True if new voice is downloaded. 
		/// Set to True when new voice is downloaded. 
		/// Should be set manually at values 0,1,2 or 100% to indicate that downloading is finished.
		/// </summary>
		public bool NewVoiceDownloaded { get; set; }

		void IVoiceDownloadManager.OnVoiceDownloadProgress(string voiceId, DownloadProgressStep percentCompleted, int percentage, long totalBytes)
		{
			VoiceDownloadProgress?.Invoke(this, new VoiceDownloadProgressArgs(voiceId, percentCompleted, percentage, totalBytes));
			// Reaching Percent100 sets the flag, and nothing in this class clears it.
			if(percentCompleted == DownloadProgressStep.Percent100)
			{
				NewVoiceDownloaded = true;
			}
		}

		void IVoiceDownloadManager.OnVoiceDownloadFailed(string voiceId, string error, VoiceDownloadPhase phase)
		{
			VoiceDownloadFailed?.Invoke(this, new VoiceDownloadErrorArgs(voiceId, error, phase));
		}

		public bool IsDownloading
		{
			// True while a voice is being processed or while any are still queued.
			get  { return _isVoiceDownloading || (_downloadQueue != null && _downloadQueue.Count > 0); }
		}

		#region static instance
		private static readonly Lazy<VoiceDownloadManager> _instance = new Lazy<VoiceDownloadManager>(() => new VoiceDownloadManager());

		public static VoiceDownloadManager Instance => _instance.Value;
		#endregion

		#region queue
		private Queue _downloadQueue;
		private object _downloadSync = new object();
		private AutoResetEvent _newVoiceToDownload = new AutoResetEvent(false);

		public void StartDownload(Voice voice)
		{
			// infinite waiting for messages
			if(_downloadQueue == null)
			{
				lock(_downloadSync)
				{
					// The second null check inside the lock lets concurrent first calls create
					// only one queue and one worker.
					if(_downloadQueue == null)
					{
						_downloadQueue = Queue.Synchronized(new Queue());
						Task.Run(() => InfiniteDownloading());
					}
				}
			}

			// add one message to the list
			_downloadQueue.Enqueue(voice);
			// If the worker is busy, the event stays signaled, so the worker loops again after
			// finishing and picks up this voice.
			_newVoiceToDownload.Set();


			((IVoiceDownloadManager)this).OnVoiceDownloadProgress(voice.Id, DownloadProgressStep.Percent12, 0, 0);
			
		}

		private bool _abortDownloading;
		private volatile bool _isVoiceDownloading;
		private VoiceDownloadManager()
		{
		}

		public void AbortDownloading()
		{
			_abortDownloading = true;
			// Wakes the worker so it logs the abort and clears the flag at the top of its loop.
			_newVoiceToDownload.Set();
		}

		private async Task InfiniteDownloading()
		{
			while(true)
			{
				if(_abortDownloading)
				{
					Log.LogInfo("Downloading aborted", null);
					// the worker goes on waiting for the voices started after the abort
					_abortDownloading = false;
				}

				try
				{
					_newVoiceToDownload.WaitOne();

					Voice voice = null;
					while(_downloadQueue.Count > 0)
					{
						_isVoiceDownloading = true;
						voice = (Voice)_downloadQueue.Dequeue();
						// An exception from one voice ends the drain and goes to the catch, so the
						// remaining queued voices wait until the next Set.
						await DownloadMethod.PerformDownloadVoice(voice);
					}
				}
				catch(Exception ex)
				{
					Console.WriteLine("Critical logging problem. " + ex.Message + " " + ex.StackTrace);
				}
				finally
				{
					_isVoiceDownloading = false;
				}
			}

		}

		#endregion
	}
}
