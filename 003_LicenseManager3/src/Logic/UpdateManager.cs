/*
 * Compares the app versions listed by an update server with those kept in a local JSON file, then
 * downloads and installs the apps the user selects, one after another. GetNewVersions reads both
 * lists, fills an empty local file from the server list, and returns the server entries whose code
 * is missing locally or whose version string differs. StartUpdate runs PerformUpdate on a
 * background task, which orders the updaters by UpdatePriority and, for each one, downloads its
 * distributive to a temp folder, hands the file to the updater and rewrites the local file. One
 * CancellationTokenSource is shared by that loop, the download and CancelUpdate, and progress,
 * failure, completion and cancellation are reported through events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Entities.Updater;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;


namespace LicenseManager3.Logic
{
	/// <summary>
	/// Used as one process-wide instance through Instance. Log, LocalInfoPath, DataRootFolder,
	/// OfflineMode and Localizer are dereferenced without null checks, so they must be assigned
	/// before any method runs.
	/// </summary>
	public class UpdateManager : IUpdater
	{
		public ILogging Log { get; set; }

		public string LocalInfoPath { get; set; }

		public string DataRootFolder { get; set; }

		public IArInstaller ArInstaller { get; set; }

		/// <summary>
		/// Reused for every distributive download. Its 30-minute timeout is separate from the
		/// shorter HttpHelper.ApiTimeout used when fetching the version list.
		/// </summary>
		private HttpClient _downloadClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(30) };

		/// <summary>
		/// The GUID in the query is generated once, when the singleton is built, so each run of the
		/// program requests a different URL while every call within one run uses the same one.
		/// </summary>
		public string ServerInfoUrl { get; set; } = $"https://download.updates.example/Updates/info.json?v={Guid.NewGuid().ToString()}";

		/// <summary>
		/// Assigned from the server JSON inside GetServerVersions and stays null until a fetch
		/// succeeds.
		/// </summary>
		public string DescriptionUrl { get; set; }

		public ILocalizer Localizer { get; set; }

		public IOfflineMode OfflineMode { get; set; }

		/// <summary>
		/// Becomes true only right before PerformUpdate shuts the application down for an updater
		/// that asked for a restart.
		/// </summary>
		public bool IsRestarting { get; private set; }

		public event EventHandler<UpdateProgressArgs> UpdateProgress;

		void OnUpdateProgress(AppVersion app, string stageName, long totalBytes, long downloadedBytes)
		{
			UpdateProgress?.Invoke(this, new UpdateProgressArgs(app, stageName, totalBytes, downloadedBytes));
		}

		void OnUpdateProgress(AppVersion app, string stageName)
		{
			UpdateProgress?.Invoke(this, new UpdateProgressArgs(app, stageName));
		}

		public event EventHandler<UpdateFailedArgs> UpdateFailed;

		void OnUpdateFailed(AppVersion app, string error)
		{
			UpdateFailed?.Invoke(this, new UpdateFailedArgs(app, error));
		}

		public event EventHandler<UpdateCompletedArgs> UpdateCompleted;

		void OnUpdateCompleted()
		{
			UpdateCompleted?.Invoke(this, new UpdateCompletedArgs());
		}

		public event EventHandler<UpdateCompletedArgs> UpdateCancelled;

		void OnUpdateCancelled()
		{
			UpdateCancelled?.Invoke(this, new UpdateCompletedArgs());
		}

		private static readonly Lazy<UpdateManager> _instance = new Lazy<UpdateManager>(() => new UpdateManager());

		public static UpdateManager Instance => _instance.Value;

		private UpdateManager()
		{

		}

		/// <summary>
		/// Once the file is gone, the next GetNewVersions seeds it from the server list, so that
		/// call reports no differences except possibly the AR entry.
		/// </summary>
		public void ResetVersionInfo()
		{
			if(File.Exists(LocalInfoPath))
			{
				File.Delete(LocalInfoPath);
			}
		}

		#region new versions

		/// <summary>
		/// Gets server vs local application versions 
		/// </summary>
		/// <returns>versions that should be upgraded on the workstation</returns>
		public async Task<AppVersion[]> GetNewVersions()
		{
			Log.LogInfo("GetNewVersions -> start", $"{ServerInfoUrl} vs {LocalInfoPath}, Offline? {OfflineMode.OfflineActivationAllowed}");

			// When offline activation is allowed the server is never contacted and nothing is
			// offered for update.
			if(OfflineMode.OfflineActivationAllowed)
			{
				return new AppVersion[0];
			}

			// getting server versions
			var serverVersions = await GetServerVersions(ServerInfoUrl);

			// getting local versions
			var localVersions = GetLocalVersions(localPath: LocalInfoPath);
			// The seeded file equals the server list, so GetChanges finds nothing to update on a
			// first run. If the server fetch failed, an empty list is written, and the same branch
			// runs again on the next call.
			if(localVersions.Length == 0)
			{
				// if there is no local versions, then keep them all as the same value 
				Log.LogInfo("GetNewVersions -> no local versions", null);
				var json = SerializationHelper.SerializeJson(new AppVersions { Apps = serverVersions });
				File.WriteAllText(LocalInfoPath, json);
				localVersions = GetLocalVersions(localPath: LocalInfoPath);
			}

			// returns what should be upgraded
			Log.LogInfo("GetNewVersions -> comparing changes", null);

			// read real current value for AR and put it in local info.
			if(ArManager.Instance.CurrentStatus == ArStatus.NewVersionAvailable)
			{
				var arLocalInfo = localVersions.Where(it => it.Name == "LordaZo").FirstOrDefault();
				if(arLocalInfo != null)
				{
					// Replaces the stored AR version with the one actually installed, so
					// GetChanges compares the server against reality. The change is made in memory
					// only and is not saved to the file.
					arLocalInfo.Version = ArManager.Instance.GetLocalVersion();
					Log.LogInfo("Update - Set ar local version", arLocalInfo.Version);
				}
				else
				{
					Log.LogInfo("No ar setting", null);
				}
			}

			return GetChanges(serverVersions, localVersions);
		}

		public string GetInstalledEngineVersion()
		{
			// Reads the local file on every call and returns "N/A" when the file or the engine
			// entry is missing.
			var engineInfo = GetLocalVersions(LocalInfoPath).Where(it => it.Code == AppVersion.APP_ENGINE).FirstOrDefault();
			if(engineInfo != null)
			{
				return engineInfo.Version;
			}
			else
			{
				return "N/A";
			}
		}

		/// <summary>
		/// Updating local version installed for AR.
		/// </summary>
		public void UpdateArVersion(string newVersion)
		{
			var arAppInfo = GetLocalVersions(LocalInfoPath).Where(it => it.Code == AppVersion.APP_LORDAZO).FirstOrDefault();
			if(arAppInfo == null)
			{
				// A new entry is appended to the file by UpdateAppVersionInfo, which finds no
				// existing match for it.
				arAppInfo = new AppVersion() { Code = AppVersion.APP_LORDAZO, Name = "LordaZo", Version = newVersion };
			}
			else
			{
				arAppInfo.Version = newVersion;
			}
			UpdateAppVersionInfo(arAppInfo);
		}

		private AppVersion[] GetLocalVersions(string localPath)
		{
			// Returns an empty array instead of null when the file is absent, so callers can rely
			// on Length.
			if(File.Exists(localPath))
			{
				var localInfoTxt = File.ReadAllText(localPath, Encoding.UTF8);
				return SerializationHelper.DeserializeJson<AppVersions>(localInfoTxt).Apps;
			}
			else
			{
				Log.LogInfo("No local versions info", localPath);
				return new AppVersion[0];
			}
		}

		internal async Task<AppVersion[]> GetServerVersions(string url)
		{
			try
			{
				// Any failure here, such as network errors, the ApiTimeout expiring or bad JSON,
				// is caught below, logged and turned into an empty array. GetNewVersions then sees
				// no server apps.
				using (var client = new HttpClient() { Timeout = HttpHelper.ApiTimeout })
				{
					var serverInfoTxt = await client.GetStringAsync(url);
					Log.LogInfo("Server versions", serverInfoTxt);

					var obj = SerializationHelper.DeserializeJson<AppVersions>(serverInfoTxt);
					// Side effect: the description link becomes available only after the server
					// list has been read.
					DescriptionUrl = obj.DescriptionUrl;
					return obj.Apps;
				}
			}
			catch(Exception ex)
			{
				Log.LogError("Unable to get server versions", $"Url: {url}, err: {ex.Message} {ex.StackTrace}");
				return Array.Empty<AppVersion>();
			}
		}

		private AppVersion[] GetChanges(AppVersion[] serverVersions, AppVersion[] localVersions)
		{
			// Keyed by Code, so duplicate codes in the local file make ToDictionary throw.
			var localVsDic = localVersions.ToDictionary(it => it.Code);

			var res = new List<AppVersion>();
			foreach(var serverApp in serverVersions)
			{
				if(!localVsDic.ContainsKey(serverApp.Code))
				{
					Log.LogInfo("Server version is not found in local", serverApp.Code);
					res.Add(serverApp);
				}
				else if(serverApp.Version != localVsDic[serverApp.Code].Version)
				{
					Log.LogInfo("Different server and local versions", $"{serverApp.Code}: {serverApp.Version} <> {localVsDic[serverApp.Code].Version}");
					res.Add(serverApp);
				}
				else
				{
					Log.LogInfo("No changes as version is the same", $"{serverApp}, ");
				}
			}
			return res.ToArray();
		}
		#endregion

		#region update apps
		private Task _currentUpdateTask;
		private CancellationTokenSource _cancellationSource;

		/// <summary>
		/// Updates app versions
		/// </summary>
		/// <param name="selectedApps">versions to install </param>
		public void StartUpdate(System.Windows.Application mainApp, AppVersion[] selectedApps)
		{
			// A new source is created for each StartUpdate. The token given to Task.Run only stops
			// the delegate from starting if it is already cancelled, so PerformUpdate checks the
			// token itself.
			_cancellationSource = new CancellationTokenSource();
			_currentUpdateTask = Task.Run(async () => await PerformUpdate(mainApp, selectedApps), _cancellationSource.Token);
		}

		private async Task PerformUpdate(System.Windows.Application mainApp, AppVersion[] selectedApps)
		{
			Log.LogInfo("Starting app update", string.Join(", ", selectedApps.Select(it => it.Name)));
			// Temp files are cleared both before and after the loop, so stale downloads from an
			// interrupted run are dropped.
			CleanupTmpFiles();

			bool success = true;
			IAppUpdater[] updaters;
			try
			{
				updaters = CreateUpdaters(selectedApps);
			}
			catch(NotSupportedException ex)
			{
				Log.LogError("PerformUpdate unsupported app", ex);
				// CreateUpdaters puts the unsupported app code in the exception message, and that
				// message is used here to find the failing app. Nothing is downloaded in this
				// case.
				OnUpdateFailed(selectedApps.First(it => it.Code == ex.Message), ex.Message);
				return;
			}
			foreach(var updater in updaters.OrderBy(it => it.UpdatePriority))
			{
				try
				{
					// Cancellation is checked between the download, install and record steps. A
					// step already running stops early only if it observes the token: the download
					// does, and updater.Update receives no token.
					if(_cancellationSource.IsCancellationRequested)
					{
						break;
					}

					// downloading
					var downloadTmpPath = await DownloadDistrib(updater.AppInfo);
					Log.LogInfo("Update downloaded", downloadTmpPath);

					if(_cancellationSource.IsCancellationRequested)
					{
						break;
					}

					// installing
					OnUpdateProgress(updater.AppInfo, Localizer["Update:UpdateManager:Installing"]);
					var needRestart = await updater.Update(downloadTmpPath);

					if(_cancellationSource.IsCancellationRequested)
					{
						break;
					}

					// update versions file
					UpdateAppVersionInfo(updater.AppInfo);

					if(needRestart)
					{
						IsRestarting = true;
						// The loop runs on a pool thread, so Shutdown is marshalled to the UI
						// dispatcher. The return skips the completion events and the final temp
						// cleanup.
						mainApp.Dispatcher.Invoke(() => mainApp.Shutdown());
						return;
					}
					else
					{
						// installed
						Log.LogInfo("Update installed", downloadTmpPath);
					}
				}
				catch(OperationCanceledException) when(_cancellationSource.IsCancellationRequested)
				{
					// Reached only when the shared token was cancelled. Other
					// OperationCanceledExceptions, such as an HttpClient timeout, fall through to
					// the general handler as failures.
					Log.LogInfo("Update cancelled during download/installation", null);
					break;
				}
				catch(Win32Exception uaEx) when(uaEx.NativeErrorCode == LicenseManagerUpdater.ERROR_CANCELLED)
				{
					// The native code signals that the elevation prompt was refused, which is
					// reported as a failure with a localized message.
					Log.LogInfo("Update installer was not started - administrator permission was not granted", updater.AppInfo.Name);
					OnUpdateFailed(updater.AppInfo, Localizer["Update:ErrorOccured:ElevationCancelled"]);
					success = false;
					break;
				}
				catch(Exception ex)
				{
					Log.LogError("PerformUpdate unexpected error", ex);
					OnUpdateFailed(updater.AppInfo, ex.Message);
					success = false;
					break;
				}
			}

			// Cancellation wins over success. After a failure neither event is raised, because
			// UpdateFailed has already been sent.
			if(_cancellationSource.IsCancellationRequested)
			{
				OnUpdateCancelled();
			}
			else if(success)
			{
				OnUpdateCompleted();
			}
			CleanupTmpFiles();
		}

		private void UpdateAppVersionInfo(AppVersion appInfo)
		{
			// A read-modify-write of the whole file, matched by Code. For an existing entry only
			// Version is copied, and its other fields keep their stored values.
			var localVersions = GetLocalVersions(LocalInfoPath).ToList();

			// update local version info
			var localAppVersion = localVersions.Where(it => it.Code == appInfo.Code).FirstOrDefault();
			if(localAppVersion != null)
			{
				localAppVersion.Version = appInfo.Version;
			}
			else
			{
				localVersions.Add(appInfo);
			}
			// save local version info
			var localVersionsJson = SerializationHelper.SerializeJson(new AppVersions() { Apps = localVersions.ToArray() });
			File.WriteAllText(path: LocalInfoPath, contents: localVersionsJson);
		}

		private async Task<string> DownloadDistrib(AppVersion appInfo)
		{
			// The file name is the last '/' segment of the URL, for example .../files/setup.exe
			// becomes UpdateDownloads/setup.exe.
			var tmpFile = Path.Combine(GetTmpFolder(), appInfo.DistribUrl.Split('/').Last());

			// ResponseHeadersRead returns once the headers arrive, so the body is streamed in
			// chunks instead of being buffered in memory.
			using(var response = await _downloadClient.GetAsync(appInfo.DistribUrl, HttpCompletionOption.ResponseHeadersRead, _cancellationSource.Token))
			{
				response.EnsureSuccessStatusCode();

				// The total is -1 when the server sends no Content-Length, and progress handlers
				// receive it as is.
				var totalBytes = response.Content.Headers.ContentLength ?? -1;

				var bytesReceived = 0L;
				var buffer = new byte[81920]; // default CopyToAsync would use 81920

				await using(var contentStream = await response.Content.ReadAsStreamAsync(_cancellationSource.Token))
				await using(var fileStream = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					int bytesRead;
					while((bytesRead = await contentStream.ReadAsync(buffer, _cancellationSource.Token)) > 0)
					{
						await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), _cancellationSource.Token);
						bytesReceived += bytesRead;

						// Always report progress, even if bytes haven't changed significantly
						// This ensures UI updates happen and cancellation is responsive
						OnUpdateProgress(appInfo, Localizer["Update:UpdateManager:Downloading"], totalBytes, bytesReceived);
					}
				}
			}

			return tmpFile;
		}

		private void CleanupTmpFiles()
		{
			// A file that cannot be deleted is logged and skipped, so one locked file does not
			// stop the others from being removed.
			foreach(var file in Directory.GetFiles(GetTmpFolder()))
			{
				try
				{
					Log.LogInfo("Removing tmp update file", file);
					File.Delete(file);
				}
				catch(Exception ex)
				{
					Log.LogError("Unable to remove tmp update file", file + ": " + ex.Message);
				}
			}
		}

		/// <summary>
		/// localtemp/download folder to temporary keep downloaded distribs
		/// </summary>
		private string GetTmpFolder()
		{
			// The folder sits under DataRootFolder and is created on first use.
			var res = Path.Combine(DataRootFolder, "UpdateDownloads");
			if(!Directory.Exists(res))
			{
				Directory.CreateDirectory(res);
			}
			return res;
		}

		private IAppUpdater[] CreateUpdaters(AppVersion[] versions)
		{
			var result = new List<IAppUpdater>();
			foreach(var appInfo in versions)
			{
				if(appInfo.Code == AppVersion.APP_LICENSE_MANAGER)
				{
					result.Add(new LicenseManagerUpdater(appInfo));
				}
				else if(appInfo.Code == AppVersion.APP_LORDAZO)
				{
					result.Add(new LordaZoUpdater(ArInstaller, appInfo));
				}
				else
				{
					// Any code other than the two known apps aborts the whole set before any
					// updater runs.
					throw new NotSupportedException(appInfo.Code);
				}
			}
			return result.ToArray();
		}
		#endregion

		#region cancel
		public async Task CancelUpdate()
		{
			// Awaiting the task means this returns only after PerformUpdate has raised its
			// cancelled event and cleaned up. With no task, or a finished one, it only logs.
			if(_currentUpdateTask != null && !_currentUpdateTask.IsCompleted)
			{
				Log.LogInfo("Update cancellation requested", null);
				_cancellationSource.Cancel();

				try
				{
					await _currentUpdateTask;
				}
				catch(OperationCanceledException)
				{
					// Expected
				}
			}
			else
			{
				Log.LogInfo("Update cancellation is requested, but nothing to cancel. everything is completed.", null);
			}
		}
		#endregion
	}
}
