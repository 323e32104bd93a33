/*
 * Coordinates the public API. It records tracks, identities, device info and exceptions through
 * WebApi, then schedules uploads. Every recording call runs DoChecks first, which throws before
 * Initialize and reports whether collection is silenced. After recording, calls go through
 * GetLatestJournalAndQueueCommunication, which merges requests into one delayed task: it takes the
 * current journal, hands it to CommunicationWorker and re-caches it on failure. Initialize counts
 * only once; with the debug key it returns before any handler or tracking is set up.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	internal class Core
	{
		internal WebApi WebApi;

		/// Used to enable/disable insights logging internally
		bool ClientDebugMode {
			get { return clientDebugMode; }
			set {
				if (value) {
					silentDisable = true;
					disableCollection = true;
					disableDataCommunication = true;
					DisableExceptionCatching = true;
				}

				clientDebugMode = value;
			}
		}

		/// <summary>
		/// Also pushes the value to WebApi.LinkedIdentity, so WebApi must exist before this is set;
		/// device info reads the identity later.
		/// </summary>
		public string UserIdentity {
			get { return userIdentity; }
			set { 
				userIdentity = value;
				WebApi.LinkedIdentity = userIdentity;
			}
		}
		volatile string userIdentity = "";

		readonly long startupTime;
		readonly object communicationWorkerLock = new object ();
		volatile string apiKey;
		volatile bool disableCollection;
		volatile bool disableDataCommunication;
		volatile bool silentDisable;
		volatile bool clientDebugMode;
		volatile INetworkAvailability networkAvailability;
		volatile CommunicationWorker communicationWorker;

		/// <summary>
		/// True from the moment an upload is scheduled until its final continuation runs; guarded
		/// by communicationWorkerLock together with communicationTask.
		/// </summary>
		bool communicationQueued;

		Task communicationTask;

		public Core()
		{
			// The startup time anchors the five-second window that classifies a crash as a startup
			// crash.
			startupTime = Utilities.GetMillisecondsSinceEpoch ();
			DisableExceptionCatching = false;
			disableDataCommunication = false;
			silentDisable = false;
			disableCollection = false;
		}

		/// <summary>
		/// In debug mode this reads as false and ignores writes; otherwise it passes through to the
		/// network availability object, which Initialize must have set.
		/// </summary>
		public bool ForceDataCommunication {
			get {
				if (ClientDebugMode)
					return false;

				return networkAvailability.ForceCommunication;
			}
			set {
				if (ClientDebugMode)
					return;

				networkAvailability.ForceCommunication = value;
			}
		}
		
		public bool DisableCollection{
			get{
				return disableCollection;
			}
			set{
				disableCollection = value;
			}
		}

		public bool DisableDataCommunication{
			get{
				return disableDataCommunication;
			}
			set{
				disableDataCommunication = value;

				if (ClientDebugMode)
					return;

				// Outside debug mode the flag also switches network availability, and clearing it
				// schedules an upload with the default five-second delay.
				networkAvailability.IsActive = !value;

				// If communication is enabled, make sure communication starts up
				if (!value)
					GetLatestJournalAndQueueCommunication (-1);
			}
		}

		public bool DisableExceptionCatching { get; set; }

		/// <summary>
		/// Performs checks before a method is allowed to execute
		/// </summary>
		bool DoChecks()
		{
			// Returns true when the caller should silently skip its work; if Initialize never ran,
			// it throws InsightsIsNotInitialized instead.
			if(WebApi == null)
				throw new InsightsIsNotInitialized();

			return silentDisable || DisableCollection;
		}

		void HandleInternalException(object source, PortableUnhandledExceptionEventArgs arguments ) 
		{
			Exception e = arguments.Exception;
			if(DoChecks())
				return;

			// The event can switch Insights off: once silentDisable is set, every later DoChecks
			// returns true, though this exception is still submitted and awaited.
			silentDisable = arguments.DisableInsights;

			Device.PlatformServices.LogDebug("Internal Exception Detected: " + e);
			WebApi.SubmitExceptionAndSave (e, Insights.Severity.Error, "X-Unhandled-Exception").Wait();
		}

		public void Initialize (string clientApiKey)
		{
			if (string.IsNullOrWhiteSpace (clientApiKey))
				throw new InvalidInitialization ("ApiKey is empty");

			IWebPoster webPoster;
			INetworkAvailability networkAvailability;

			// The debug key gets a web poster whose posts do nothing, paired with a debug network
			// availability object.
			if (clientApiKey == Insights.DebugModeKey) {
				webPoster = new DebugModeWebPoster ();
				networkAvailability = new DebugNetworkAvailability();
			} else {
				webPoster = Device.PlatformServices.CreateWebPoster ();
				networkAvailability = new NetworkAvailability(webPoster);
			}

			Initialize (clientApiKey, new WebApi(clientApiKey), networkAvailability, webPoster);
		}

		internal static string GetResourceId (string baseId, string apiKey, string suffix = ".hash")
		{
			// Example: baseId "xamPendingCrashReport", key "abc" and suffix ".note" give
			// "xamPendingCrashReport-abc.note".
			return string.Format ("{0}-{1}{2}", baseId, apiKey, suffix);
		}

		public void Initialize (string apiKey, WebApi webApi, INetworkAvailability networkAvailability, IWebPoster webPoster)
		{
			// A second Initialize is ignored because a non-null WebApi marks the instance as
			// initialized, so the first key stays in effect.
			if (WebApi != null)
				return;

			this.apiKey = apiKey;
			this.WebApi = webApi;

			this.networkAvailability = networkAvailability;
			communicationWorker = new CommunicationWorker (apiKey, networkAvailability, webPoster);

			ClientDebugMode = (apiKey == Insights.DebugModeKey);
			// In debug mode nothing is hooked: no exception handlers, platform events, start event
			// or device info.
			if (ClientDebugMode)
				return;

			SetupUnhandledExceptionHandlers ();

			SetupPlatformServices ();

			Track ("X-App-State", "status", "Started");

			MessageBus.AddListener (MessageBusEvent.SendDeviceInfo, delegate {
				DeviceInfoCheck ();
			});

			// Device info is sent once after five seconds and again whenever the message bus asks
			// for it.
			Utilities.Delay (5000).ContinueWith (delegate {
				// Description of user isnt important for a couple secs
				DeviceInfoCheck ();
			});

			CheckForPendingCrashReports ();
		}

		void CheckForPendingCrashReports ()
		{
			var directoryListing = Device.platformServices.GetDirectoryListing ();

			bool pendingCrashReport = false;
			bool pendingStartupCrashReport = false;

			var crashResourceKey = GetResourceId ("xamPendingCrashReport", apiKey, ".note");
			var crashStartupResourceKey = GetResourceId ("xamPendingStartupCrashReport", apiKey, ".note");

			// EndsWith lets a listed name carry any prefix. The loop stops once both markers are
			// seen, in either order.
			foreach (var resourceKey in directoryListing) {
				if (resourceKey.EndsWith (crashResourceKey))
					pendingCrashReport = true;

				if (resourceKey.EndsWith (crashStartupResourceKey))
					pendingStartupCrashReport = true;

				if (pendingCrashReport && pendingStartupCrashReport)
					break;
			}

			// The callback gets true when a startup crash was found. Both markers are then
			// deleted, so each crash is reported once.
			if (pendingCrashReport || pendingStartupCrashReport)
				Insights.InvokeHasPendingCrashReport (pendingStartupCrashReport);

			if (pendingCrashReport)
				Device.platformServices.DeleteFile (crashResourceKey);
			if (pendingStartupCrashReport)
				Device.PlatformServices.DeleteFile (crashStartupResourceKey);
		}

		void SetupUnhandledExceptionHandlers()
		{
			Device.PlatformServices.InternalException += HandleInternalException;
			Device.PlatformServices.UnhandledException += PlatformServicesOnUnhandledException;
			TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
		}

		void SetupPlatformServices()
		{
			Device.PlatformServices.BackgroundStateChange += (sender, change) => OnBackgroundStateChange(change.IsBackgrounded);
			Device.PlatformServices.Terminating += (source, args) => OnTerminating();
			Device.PlatformServices.NewCrashBlob += OnNewCrashBlob;
			Device.PlatformServices.NetworkChanged += OnNetworkChanged;
			Device.PlatformServices.TrackEvent += PlatformServicesOnTrackEvent;

			Device.PlatformServices.Ready();
		}

		void PlatformServicesOnTrackEvent(object sender, PortableTrackEventArgs portableTrackEventArgs)
		{
			Track(portableTrackEventArgs.ID, portableTrackEventArgs.Data);
		}

		void OnNetworkChanged (object sender, FuzzyNetworkChangeEventArgs fuzzyNetworkChangeEventArgs)
		{
			var state = fuzzyNetworkChangeEventArgs.State;
			networkAvailability.NetworkState = state;

			string netStatus;
			// Example: Limited is reported as "cellular", and any state other than the three
			// listed becomes "unavailable".
			switch (state) {
			case Xamarin.InsightsCore.States.FuzzyNetworkState.Unlimited:
				netStatus = "wifi";
				break;
			case Xamarin.InsightsCore.States.FuzzyNetworkState.Limited:
				netStatus = "cellular";
				break;
			case Xamarin.InsightsCore.States.FuzzyNetworkState.Expensive:
				netStatus = "roaming";
				break;
			default:
				netStatus = "unavailable";
				break;
			}

			var statusData = new Dictionary<string, string> {
				{ "genericStatus", netStatus },
				{ "detailedStatus", fuzzyNetworkChangeEventArgs.DetailedNetworkType }
			};

			Track ("X-Network-Change", statusData);

			GetLatestJournalAndQueueCommunication ();
		}

		void OnNewCrashBlob (object source, PortableCrashBlobEventArgs args)
		{
			if (DoChecks ())
				return;

			var blob = args.Blob;
			var type = args.BlobType;

			try {
				WebApi.SubmitCrashBlob (blob, type);
			} catch(Exception e) {
				// Failures go to EmitInternalException rather than being thrown back to the event
				// source.
				Device.PlatformServices.EmitInternalException (e, false);
			}
		}

		Task GetLatestJournalAndQueueCommunication (int queueTime = -1)
		{
			// Fast path without the lock: while uploads are disabled (always so in debug mode),
			// the worker is busy or an upload is scheduled, callers share the pending task or get
			// a completed one.
			if (disableDataCommunication || communicationWorker.IsBusy || communicationQueued) {
				lock (communicationWorkerLock) {
					return communicationTask ?? Utilities.GetCompletedTask ();
				}
			}

			lock (communicationWorkerLock) {
				// Checked again under the lock because another thread may have scheduled an upload
				// after the first check.
				if (communicationQueued)
					return communicationTask ?? Utilities.GetCompletedTask ();

				communicationQueued = true;

				// Queue up the communication task to happen
				// (Could cause problems on android if we go < 0 secs)
				communicationTask = Utilities.Delay (queueTime < 0 ? 5000 : queueTime).ContinueWith (task => {
					var upstreamingTask = communicationWorker.QueueCommunication (WebApi.TakeJournal ());
					// Blocks this continuation until the worker's attempt finishes. A failed attempt's
					// journal goes back into WebApi's cache for a later upload.
					CommunicationWorker.CommunicationResult result = upstreamingTask.Result;
					if (result.Exception != null) {
						Device.PlatformServices.LogDebug ("Could not post to webapi: " + result.Exception.Message);
						Device.PlatformServices.LogWarning(TinyJson.Serialize(result.Exception, 0, TinyJson.JsonOptions.None));
						WebApi.AddBlobsToCache (result.QueuedJournal);
					}
				}).ContinueWith (task => {
					lock (communicationWorkerLock) {
						communicationQueued = false;
						communicationTask = null;
					}
				});

				// The returned task is the reset continuation, so waiting on it covers the whole
				// upload cycle.
				return communicationTask;
			}
		}

		Task GetLatestJournalAndBeginCommunication()
		{
			return GetLatestJournalAndQueueCommunication(0);
		}

		#region Public API

		public void Identify (string uid, string key, string value)
		{
			Identify (uid, new Dictionary<string, string> {
				{ key, value }
			});
		}

		public void Identify (string uid, IDictionary<string, string> data)
		{
			if (DoChecks ())
				return;

			// Blank identifiers are logged and dropped, and the identity stays unchanged.
			if (string.IsNullOrWhiteSpace (uid)) {
				Device.PlatformServices.LogWarning ("Identify called with null identifier");
				return;
			}

			UserIdentity = uid;

			WebApi.SubmitIdentifyInformation (uid, data);
			GetLatestJournalAndQueueCommunication ();
		}

		public void SanatizeTrackData (ref IDictionary<string, string> data)
		{
			// Removes each reserved keyword from the caller's dictionary in place; absent keys are
			// ignored, and data must not be null.
			foreach (var key in Resources.Strings.ReservedTrackKeywords) {
				data.Remove (key);
			}
		}

		void Track (string uid, string key, string value)
		{
			Track (uid, new Dictionary<string, string> {
				{ key, value }
			});
		}

		public void Track (string uid, IDictionary<string, string> table = null)
		{
			if (DoChecks ())
				return;

			if (string.IsNullOrWhiteSpace (uid)) {
				Device.PlatformServices.LogWarning ("Track called with null identifier");
				return;
			}

			WebApi.SubmitTrackInformation (uid, table);
			GetLatestJournalAndQueueCommunication ();
		}

		public ITrackHandle TrackTime (string uid, IDictionary<string, string> table = null)
		{
			if (DoChecks ())
				return new TrackHandle (uid, table, null);

			if (string.IsNullOrWhiteSpace (uid))
				Device.PlatformServices.LogWarning ("Track called with null identifier");

			return new TrackHandle (uid, table, (source, args) => {
				// A blank uid only draws a warning at creation, and the callback then drops the
				// event; otherwise it submits the uid and table carried in the args.
				if (string.IsNullOrWhiteSpace (uid))
					return;
				WebApi.SubmitTrackInformation (args.Uid, args.Table);
				GetLatestJournalAndQueueCommunication ();
			});
		}

		public Task PurgePendingCrashReports ()
		{
			// Sends only journals already on disk, not the in-memory one, and swallows any error,
			// so the task always completes successfully.
			return new TaskFactory ().StartNew (() => {
				try {
					communicationWorker.SendOldJournals ();
				} catch (Exception) {
				}
			});
		}

		public Task PurgeAllPendingData ()
		{
			// Schedules with zero delay, but if an upload is already pending, its task is returned
			// instead of a new one.
			return GetLatestJournalAndBeginCommunication ();
		}

		/// <param name="exception">Exception.</param>
		/// <param name="warningLevel">Warning level.</param>
		public void SubmitException (Exception exception = null, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			if (DoChecks ())
				return;

			if (exception == null)
				return;

			try {
				WebApi.SubmitException (exception, warningLevel, "X-Handled-Exception");
			} catch(Exception e) {
				Device.PlatformServices.EmitInternalException (e, false);
			}

			GetLatestJournalAndQueueCommunication ();
		}

		/// <param name="exception">Exception.</param>
		/// <param name="extraData">Extra data.</param>
		/// <param name="warningLevel">Warning level.</param>
		public void SubmitException (Exception exception, IDictionary extraData, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			if (DoChecks ())
				return;

			if (exception == null)
				return;

			if (extraData != null) {
				// Extra entries are copied into exception.Data, overwriting values with equal
				// keys, before the two-argument overload runs its own checks.
				foreach (DictionaryEntry data in extraData)
					exception.Data [data.Key] = data.Value;
			}

			try {
				SubmitException (exception, warningLevel);
			} catch(Exception e) {
				Device.PlatformServices.EmitInternalException (e, false);
			}
		}

		/// <param name="exception">Exception.</param>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		/// <param name="warningLevel">Warning level.</param>
		public void SubmitException (Exception exception, string key, string value, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			if (DoChecks ())
				return;

			if (exception == null)
				return;

			// A null key makes this indexer throw before the try is reached.
			exception.Data [key] = value;
			try {
				SubmitException (exception, warningLevel);
			} catch(Exception e) {
				Device.PlatformServices.EmitInternalException (e, false);
			}
		}

		public void ReportCrashBlob (byte[] blob, string type)
		{
			if (DoChecks ())
				return;

			try {
				WebApi.SubmitCrashBlob (blob, type);
			} catch(Exception e) {
				Device.PlatformServices.EmitInternalException (e, false);
			}
		}

		/// <summary>
		/// Called when the app goes to the background or resumes
		/// </summary>
		void OnBackgroundStateChange(bool backgroundState)
		{
			try {
				var status = backgroundState ? "Background" : "Resumed";
				Track ("X-App-State", "status", status);
			} catch(Exception e) {
				Device.PlatformServices.EmitInternalException (e, false);
			}

			// The state change is queued for upload even if tracking threw.
			GetLatestJournalAndQueueCommunication ();
		}

		/// <summary>
		/// Called when teh app terminates
		/// </summary>
		void OnTerminating ()
		{
			if (DoChecks ())
				return;

			try {
				Track ("X-App-State", "status", "Terminated");
				// Waits for the save to finish before the zero-delay upload is scheduled.
				WebApi.Save ().Wait();
			} catch(Exception e) {
				Device.PlatformServices.EmitInternalException (e, false);
			}

			GetLatestJournalAndQueueCommunication(0);
		}

		void DeviceInfoCheck(){
			if (DoChecks ())
				return;

			var deviceInfoData = Device.PlatformServices.GetDeviceInfoData ();
			// Blocks the calling thread, either the delayed continuation or a message bus
			// listener, until device data is gathered.
			deviceInfoData.Wait ();
			WebApi.SubmitDeviceInfo (new Json.DeviceInfo (UserIdentity, deviceInfoData.Result));
			GetLatestJournalAndQueueCommunication ();
		}

		internal Task Save ()
		{
			return WebApi.Save ();
		}

		internal void OnUnhandledException(Exception exception)
		{
			if (DoChecks ())
				return;

			if (DisableExceptionCatching)
				return;

			// Example: a crash 3200 ms after Core was created writes the startup marker, and one
			// at 7000 ms writes the plain marker. An empty note file is all a marker needs.
			var isStartupCrash = Utilities.GetMillisecondsSinceEpoch () - startupTime < 5000;

			var name = isStartupCrash ? "xamPendingStartupCrashReport" : "xamPendingCrashReport";
			IOWriter.WriteDiskImage (GetResourceId (name, apiKey, ".note"), "");

			Track ("X-App-State", "status", "Crashed");
			WebApi.SubmitException (exception, Insights.Severity.Error, "X-Unhandled-Exception");
			// Waits for the save so the crash report reaches disk while the process is still
			// alive.
			WebApi.Save ().Wait ();
		}

		void PlatformServicesOnUnhandledException (object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			if (DoChecks())
				return;

			// Unsubscribes first, so only the first unhandled exception is reported, and a failure
			// while reporting cannot re-enter this handler.
			Device.PlatformServices.UnhandledException -= PlatformServicesOnUnhandledException;
			var exception = portableUnhandledExceptionEventArgs.Exception;
			OnUnhandledException(exception);
		}

		void TaskSchedulerOnUnobservedTaskException (object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
		{
			if (DoChecks ())
				return;

			// Likewise reports only the first unobserved task exception.
			TaskScheduler.UnobservedTaskException -= TaskSchedulerOnUnobservedTaskException;
			OnUnhandledException(unobservedTaskExceptionEventArgs.Exception);
		}

		#endregion
	}
}
