/*
 * Gathers device facts and live device state for upload, and captures diagnostics to go with them.
 * HardwareDetector reads hardware, screen, storage, memory, battery, orientation and network
 * details from an Android Context. It also keeps a NetworkChangeReceiver registered so
 * connectivity broadcasts are re-raised as FuzzyNetworkState events. LogCatProcessor streams the
 * system log into a RotatingBuffer capped near 64 KB. NativeCrashManager and
 * NativeUnhandledExceptionHandler turn recent system crash records and uncaught Java throwables
 * into managed Log and AndroidException values. ApiBlob pairs a serialized envelope with its
 * endpoint and revision to build the upload path.
 */
namespace Xamarin.InsightsCore {
    using System;
    using System.Diagnostics;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Org.Json;
    using global::Xamarin.InsightsCore.Json;
    using global::Xamarin.InsightsCore.States;
    using Android.App;
    using Android.Content;
        using Android.Net;
    using Android.Telephony;
    using Android.Provider;
    using Android.Graphics;
    using Android.Views;
    using Android.Media;
    using Android.OS;
    using Java.IO;
    using System.Text.RegularExpressions;
    using Android.Runtime;
    using global::Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes;
    using PlatformServices = Device.PlatformServices;
    using DisplayMetrics = Android.Util.DisplayMetrics;
    using Environment = Android.OS.Environment;
    
    /// <summary>
    /// Listens for connectivity broadcasts and re-raises each one as the NetworkChanged event with
    /// null event args.
    /// </summary>
    internal class NetworkChangeReceiver : BroadcastReceiver
	{
		private readonly Context context;
		/// <summary>
		/// Guarded by syncRoot so that Register and UnRegister change it atomically and never
		/// register or unregister twice.
		/// </summary>
		private bool isRegistered;
		private object syncRoot;
		
		public event EventHandler<EventArgs> NetworkChanged;
		
		public NetworkChangeReceiver (Context context)
		{
			this.context = context;
			syncRoot = new Object ();
		}
		
		/// <summary>
		/// Does nothing when the receiver is already registered, so Create can call it again after
		/// Teardown without a duplicate registration.
		/// </summary>
		public void Register ()
		{
			lock (syncRoot) {
				if (isRegistered) {
					return;
				}
				
				try {
					context.RegisterReceiver (this, new IntentFilter ("android.net.conn.CONNECTIVITY_CHANGE"));
					isRegistered = true;
				} catch (Exception ex) {
					throw new InvalidAndroidContext ();
				}
			}
		}
		
		/// <summary>
		/// Does nothing when the receiver is not registered, so calling Teardown twice is harmless.
		/// </summary>
		public void UnRegister ()
		{
			lock (syncRoot) {
				
				if (!isRegistered) {
					return;
				}
				
				context.UnregisterReceiver (this);
				isRegistered = false;
			}
		}
		
		public override void OnReceive (Context context, Intent intent)
		{
			// Broadcasts that arrive while nobody is subscribed are dropped.
			if (NetworkChanged == null) {
				return;
			}
			
			try {
				NetworkChanged.Invoke (this, null);
			} catch (NullReferenceException ex) {
				//Something async killed the Insights Instance
			}
		}
	}
	
    /// <summary>
    /// Reads device properties through the Context it was built with. On each failing Android
    /// lookup it logs a warning and falls back to a neutral value rather than throwing.
    /// </summary>
    internal class HardwareDetector
	{
		readonly Context context;
		readonly TelephonyManager telephonyManager;
		readonly NetworkChangeReceiver networkChangeReceiver;
		
		public event EventHandler<FuzzyNetworkState> NetworkStateChanged;
		
		string deviceID = "";
		
		#region Constructors
		/// <summary>
		/// Starts listening for network changes at once. Each broadcast is turned into a freshly
		/// computed FuzzyNetworkState for NetworkStateChanged subscribers.
		/// </summary>
		public HardwareDetector (Context context)
		{
			this.context = context;
			try {
				// If this lookup fails, telephonyManager stays null, so mobileOperator keeps its
				// "unknown" default in GetDeviceInfoData.
				this.telephonyManager = (TelephonyManager)context.GetSystemService (Context.TelephonyService);
			} catch (Exception ex) {
				PlatformServices.LogWarning ("Invalid Android context detected");
			}
			networkChangeReceiver = new NetworkChangeReceiver (context);
			networkChangeReceiver.Register ();
			networkChangeReceiver.NetworkChanged += (sender, args) => {
				if (NetworkStateChanged != null)
					NetworkStateChanged (this, GetFuzzyNetworkState ());
			};
		}
		#endregion
		
		#region Methods
			
		/// <summary>
		/// Teardown and Create are a pair: Teardown stops network broadcasts and Create resumes
		/// them on the same receiver.
		/// </summary>
		public void Teardown ()
		{
			networkChangeReceiver.UnRegister ();
		}
			
		public void Create ()
		{
			networkChangeReceiver.Register ();
		}
			
		#endregion
			
		#region DeviceProperties
		public string DeviceId {
			get {
				// Caches the first non-empty result. A null Android ID is stored as "noDeviceId",
				// while a lookup failure returns "noDeviceID" without caching it, so the next read
				// tries again.
				if (string.IsNullOrEmpty (deviceID)) {
					try {
						deviceID = Settings.Secure.GetString (context.ContentResolver, Settings.Secure.AndroidId) ?? "noDeviceId";
					} catch (Exception ex) {
						PlatformServices.LogWarning ("Invalid Android context detected");
						return "noDeviceID";
					}
				}
				
				return deviceID;
			}
		}
		
		/// <summary>
		/// Pixel size of the default display, or 0 by 0 when the window service can't be reached.
		/// </summary>
		DeviceResolution Resolution {
			get {
				DisplayMetrics dm = new DisplayMetrics ();
				IWindowManager wm = null;
				try {
					wm = context.GetSystemService (Context.WindowService).JavaCast<IWindowManager> ();
				} catch (Exception ex) {
					PlatformServices.LogWarning ("Invalid Android context detected");
					return new DeviceResolution { Height = 0, Width = 0 };
				}
				wm.DefaultDisplay.GetMetrics (dm);
				// From SDK 14 onward the size comes from GetRectSize, which replaces the
				// DisplayMetrics pixel counts.
				if ((int)Build.VERSION.SdkInt >= 14) {
					var rect = new Rect ();
					wm.DefaultDisplay.GetRectSize (rect);
					return new DeviceResolution{ Height = rect.Height (), Width = rect.Width () };
				}
				return new DeviceResolution{ Height = dm.HeightPixels, Width = dm.WidthPixels };
			}
		}
		
		/// <summary>
		/// Screen size in inches, got by dividing pixels by dots per inch on each axis. For
		/// example, 1080 px wide at an Xdpi of 480 gives a Width of 2.25.
		/// </summary>
		DeviceResolution PhysicalSize {
			get {
				DisplayMetrics dm = new DisplayMetrics ();
				IWindowManager wm = null;
				try {
					wm = context.GetSystemService (Context.WindowService).JavaCast<IWindowManager> ();
				} catch (Exception ex) {
					PlatformServices.LogWarning ("Invalid Android context detected");
					return new DeviceResolution { Height = 0, Width = 0 };
				}
				wm.DefaultDisplay.GetMetrics (dm);
				if ((int)Build.VERSION.SdkInt >= 14) {
					var rect = new Rect ();
					wm.DefaultDisplay.GetRectSize (rect);
					return new DeviceResolution{ Width = rect.Width () / dm.Xdpi, Height = rect.Height () / dm.Ydpi };
				}
				return new DeviceResolution{ Width = dm.WidthPixels / dm.Xdpi, Height = dm.HeightPixels / dm.Ydpi };
			}
		}
		
		/// <summary>
		/// Fills Charging and BatteryLevel on the caller's state. When the context fails, both
		/// fields keep whatever they already held.
		/// </summary>
		void GetBatteryDeviceState (ref DeviceState state)
		{
			var filter = new IntentFilter ("android.intent.action.BATTERY_CHANGED");
			Intent batteryInfo;
			try {
				// Registering a null receiver for the sticky BATTERY_CHANGED broadcast returns the
				// last battery intent without keeping a subscription.
				batteryInfo = context.RegisterReceiver (null, filter);
			} catch (Exception ex) {
				PlatformServices.LogWarning ("Invalid Android context detected");
				return;
			}
			int status = batteryInfo.GetIntExtra (BatteryManager.ExtraStatus, -1);
			// A full battery counts as charging, along with the charging status itself.
			state.Charging = status == (int)BatteryStatus.Charging || status == (int)BatteryStatus.Full;
			
			// What is our battery level?
			int level = batteryInfo.GetIntExtra (BatteryManager.ExtraLevel, -1);
			int scale = batteryInfo.GetIntExtra (BatteryManager.ExtraScale, -1);
			
			// BatteryLevel is a fraction, not a percentage: a level of 45 on a scale of 100 gives
			// 0.45.
			state.BatteryLevel = (float)level / scale;
		}
		
		/// <summary>
		/// Reads the first line of /proc/meminfo, which holds the MemTotal figure in kilobytes. For
		/// example, "MemTotal: 2048000 kB" gives 2048000 * 1024 = 2097152000 bytes. Any read or
		/// parse failure returns -1.
		/// </summary>
		static long GetDeviceTotalMemory ()
		{
			try {
				using (FileReader localFileReader = new FileReader ("/proc/meminfo")) {
					using (BufferedReader localBufferedReader = new BufferedReader (localFileReader, 8192)) {
						var line = localBufferedReader.ReadLine ();
						var memGroup = new Regex ("MemTotal:\\s+(\\d+)").Match (line).Groups [1];
						var value = Convert.ToInt64 (memGroup.Value);
						
						return value * 1024; //in bytes
					}
				}        
			} catch (Exception e) {
				return -1;
			}
		}
		
		/// <summary>
		/// MemoryUse is total memory minus the available memory ActivityManager reports. If total
		/// is -1, the result is negative.
		/// </summary>
		void GetDeviceMemoryState (ref DeviceState state)
		{
			var total = GetDeviceTotalMemory ();
			state.TotalMemory = total;
			ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo ();
			ActivityManager activityManager;
			try {
				activityManager = (ActivityManager)context.GetSystemService (Context.ActivityService);
			} catch (Exception ex) {
				PlatformServices.LogWarning ("Invalid Android context detected");
				return;
			}
			activityManager.GetMemoryInfo (mi);
			state.MemoryUse = total - mi.AvailMem;
		}
		
		/// <summary>
		/// Free bytes on the given path, defaulting to the data partition. The value is block size
		/// times available blocks, so 4096-byte blocks with 1000 free give 4096000.
		/// </summary>
		static long GetDeviceFreeSpace (string path = null)
		{
			if (path == null) {
				path = Environment.DataDirectory.Path;
			}
			
			var statFs = new StatFs (path);
			var blockSize = statFs.BlockSize;
			var availableBlocks = (long)statFs.AvailableBlocks;
			return blockSize * availableBlocks;
		}
		
		/// <summary>
		/// On SDK 14 and later the orientation comes from the display rotation. Older versions
		/// compare width and height, and a square display gives "unknown".
		/// </summary>
		string GetDeviceOrientation ()
		{
			IWindowManager windowMgr;
			try {
				windowMgr = context.GetSystemService (Context.WindowService).JavaCast<IWindowManager> ();
			} catch (Exception ex) {
				PlatformServices.LogWarning ("Invalid Android context detected");
				return "unknown";
			}
			
			if ((int)Build.VERSION.SdkInt >= 14) {
				switch (windowMgr.DefaultDisplay.Rotation) {
				case SurfaceOrientation.Rotation0:
					return "portrait";
				case SurfaceOrientation.Rotation90:
					return "landscape";
				case SurfaceOrientation.Rotation180:
					return "portraitFlipped";
				case SurfaceOrientation.Rotation270:
					return "landscapeFlipped";
				default:
					return "unknown";
				}
			} else {
				var rawWidth = windowMgr.DefaultDisplay.Width;
				var rawHeight = windowMgr.DefaultDisplay.Height;
				if (rawWidth > rawHeight) {
					return "landscape";
				} else if (rawHeight > rawWidth) {
					return "portrait";
				} else {
					return "unknown";
				}
			}
		}
		
		/// <summary>
		/// Checks every network. A connected Wi-Fi network wins first, then roaming on any network.
		/// "unknown" is returned when nothing is connected or when the lookup throws, and any other
		/// connected state counts as "cellular".
		/// </summary>
		string GetNetworkStateAsString ()
		{
			try {
				bool isConnected = false;
			
				ConnectivityManager connectivity = (ConnectivityManager)context.GetSystemService (Context.ConnectivityService);
				NetworkInfo[] networks = connectivity.GetAllNetworkInfo ();
				
				bool isRoaming = false;
				bool isWifi = false;
				
				foreach (NetworkInfo i in networks) {
					isConnected |= i.IsConnected;
					isRoaming |= i.IsRoaming;
					isWifi |= i.Type == ConnectivityType.Wifi && i.IsConnected;
				}
				
				if (isWifi) {
					return "wifi";
				}
				
				else if (isRoaming) {
					return "roaming";
				}
			
				else if (!isConnected) {
					return "unknown";
				}
			
				else {
					return "cellular";
				}
			} catch {
				return "unknown";
			}
		}
		
		/// <summary>
		/// Follows the same order as GetNetworkStateAsString, but maps the result to a cost class.
		/// Wi-Fi is Unlimited, roaming is Expensive and other connections are Limited. No
		/// connection, or any exception, also falls through to Unlimited.
		/// </summary>
		public FuzzyNetworkState GetFuzzyNetworkState ()
		{
			try {
				bool isConnected = false;
			
				ConnectivityManager connectivity = (ConnectivityManager)context.GetSystemService (Context.ConnectivityService);
				NetworkInfo[] networks = connectivity.GetAllNetworkInfo ();
				
				bool isRoaming = false;
				bool isWifi = false;
				
				foreach (NetworkInfo i in networks) {
					isConnected |= i.IsConnected;
					isRoaming |= i.IsRoaming;
					isWifi |= i.Type == ConnectivityType.Wifi && i.IsConnected;
				}
				
				if (isWifi) {
					return FuzzyNetworkState.Unlimited;
				}
				
				else if (isRoaming) {
					return FuzzyNetworkState.Expensive;
				}
			
				else if (isConnected) {
					return FuzzyNetworkState.Limited;
				}
			} catch {
			}
			return FuzzyNetworkState.Unlimited;
		}
			
		/// <summary>
		/// Returns the name of the TelephonyManager network type enum value.
		/// </summary>
		public string GetNetworkTypeName ()
		{
			return telephonyManager.NetworkType.ToString ();
		}
			
		/// <summary>
		/// Builds the static device profile. Each storage, operator or package lookup that fails is
		/// replaced by an empty list or a placeholder, so the profile is always returned.
		/// </summary>
		public DeviceInfoData GetDeviceInfoData ()
		{
			List<global::Xamarin.InsightsCore.Json.Drive> drives;
			try {
				// The root drive's Size is the free space on the data partition, not the total
				// capacity.
				drives = new List<global::Xamarin.InsightsCore.Json.Drive> { new global::Xamarin.InsightsCore.Json.Drive { Size = GetDeviceFreeSpace (null), Name = "root" } };
				var externalStorageState = Environment.ExternalStorageState;
				// External storage is listed only when it is mounted, whether read-write or
				// read-only.
				if (externalStorageState == Environment.MediaMounted || externalStorageState == Environment.MediaMountedReadOnly) {
					drives.Add (new global::Xamarin.InsightsCore.Json.Drive {
						Name = "sdcard",
						Size = GetDeviceFreeSpace (Environment.ExternalStorageDirectory.Path)
					});
				}
			} catch {
				// Any storage failure discards both entries, including a root entry already built.
				drives = new List<global::Xamarin.InsightsCore.Json.Drive> ();
			}
			string mobileOperator = "unknown";
			try {
				mobileOperator = telephonyManager.NetworkOperatorName;
			} catch {
			}
			string packageName = "Unknown";
			try {
				packageName = context.ApplicationInfo.PackageName;
			} catch (Exception ex) {
				PlatformServices.LogWarning ("Invalid Android context detected");
			}
			// Resolution and PhysicalSize each query the window service again on every call.
			return new DeviceInfoData { ApplicationID = packageName, PlatformID = "MonoAndroid10", Model = Build.Model, Manufacturer = Build.Manufacturer, MobileOperator = mobileOperator, Drives = drives.ToArray (), TotalMemory = GetDeviceTotalMemory (), OS = "Android", Version = Build.VERSION.SdkInt.ToString (), Resolution = Resolution, PhysicalSize = PhysicalSize, Jailbroken = false, CpuCount = System.Environment.ProcessorCount, Locale = System.Globalization.CultureInfo.CurrentUICulture.Name, };
		}
			
		/// <summary>
		/// Builds the changing state on each call. Free space, network and orientation go straight
		/// into the initializer, then the battery and memory helpers fill in the remaining fields.
		/// </summary>
		public DeviceState GetDeviceState ()
		{
			var deviceState = new global::Xamarin.InsightsCore.Json.DeviceState {
				FreeSpace = GetDeviceFreeSpace (null),
				NetworkState = GetNetworkStateAsString (),
				DeviceOrientation = GetDeviceOrientation ()
			};
			
			// The state is passed by ref so that each helper writes into the same value that is
			// returned. A helper that bails out early leaves its own fields at their defaults.
			GetBatteryDeviceState (ref deviceState);
			GetDeviceMemoryState (ref deviceState);
			
			return deviceState;
		}
			
		#endregion
	}
	
    /// <summary>
    /// Keeps the newest bytes of a stream up to about 64 KB. When full, it drops the oldest bytes
    /// and cuts at a newline, so that whole lines are kept.
    /// </summary>
    internal class RotatingBuffer
	{
		// ~64kb
		const int maxBufferSize = 64 * 1024;
		
		//We can remove about 16KB on buffer trim
		const int minBufferSize = 48 * 1024;
		
		/// <summary>
		/// Count of valid bytes at the start of buffer; new data is appended here.
		/// </summary>
		int bufferSeekPos;
		
		/// <summary>
		/// The buffer is twice maxBufferSize, so a chunk appended after a trim still fits past the
		/// retained 48 KB.
		/// </summary>
		readonly byte[] buffer = new byte[maxBufferSize*2];
		
		object syncLock = new Object ();
		
		public RotatingBuffer ()
		{
		}
		
		public void AddToBuffer (byte[] newBuffer, int length)
		{
			lock (syncLock) {
				// Trims only when this chunk would push the content past 64 KB. For example, 60000
				// bytes plus 8000 more is 68000, which is over 65536, so a trim runs first.
				if (bufferSeekPos + length > maxBufferSize) {
					TrimBuffer ();
				}
				
				Buffer.BlockCopy (newBuffer, 0, buffer, bufferSeekPos, length);
				bufferSeekPos += length;
			}
		}
		
		public string GetRepresentation ()
		{
			string representation;
			
			lock (syncLock) {
				// Decodes only the filled region as UTF-8 and removes any NUL characters from the
				// text.
				representation = Encoding.UTF8.GetString (buffer, 0, bufferSeekPos).Replace ("\0", "");
			}
			
			return representation;
		}
		
		void TrimBuffer ()
		{
			// Aims to keep the last 48 KB. With 60000 bytes stored, the scan starts at 60000 -
			// 49152 = 10848.
			int seekTrim = bufferSeekPos - minBufferSize;
			if (bufferSeekPos < 0) {
				return;
			}
			
			// Moves forward to the next newline and copies from there. This keeps the retained
			// text aligned to a line boundary, and the kept part begins with that newline.
			var newLine = Convert.ToByte ('\n');
			while (buffer[++seekTrim] != newLine);
		
			var remaining = Math.Max (0, bufferSeekPos - seekTrim);
			Buffer.BlockCopy (buffer, seekTrim, buffer, 0, remaining);
			bufferSeekPos = remaining;
		}
	}
	
    /// <summary>
    /// Runs the system logcat binary for the life of this object and mirrors its output into a
    /// RotatingBuffer. GetRepresentation can then return the recent log at any time.
    /// </summary>
    internal class LogCatProcessor
	{
		Java.Lang.Process logcatProcess;
		System.IO.Stream output;
		Task readTask;
		
		readonly RotatingBuffer rotatingBuffer = new RotatingBuffer ();
		
		public LogCatProcessor ()
		{
			// Error output is merged into the same stream, so logcat's own errors land in the
			// buffer too.
			logcatProcess = new Java.Lang.ProcessBuilder ().Command ("/system/bin/logcat").RedirectErrorStream (true).Start ();
			StartReadLoop ();
		}
		
		public string GetRepresentation ()
		{
			return rotatingBuffer.GetRepresentation ();
		}
		
		async void ReadLoop ()
		{
			output = logcatProcess.InputStream;
			var logBufferTemp = new byte[8192];
			int bufferLength;
			// Each read asks for at most 512 bytes. The loop ends when the stream reports end of
			// data, that is, when logcat exits.
			while ((bufferLength = await output.ReadAsync (logBufferTemp, 0, 512)) > 0) {
				rotatingBuffer.AddToBuffer (logBufferTemp, bufferLength);
			}
		}
		
		void StartReadLoop ()
		{
			readTask = new TaskFactory ().StartNew (ReadLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}
	}
			
	/// <summary>
	/// Presents a Java Throwable as a managed exception. Message and stack trace are read from the
	/// native object each time they are requested.
	/// </summary>
	internal class AndroidException : Exception
	{
		readonly Java.Lang.Throwable nativeThrowable;

		public AndroidException (Java.Lang.Throwable native)
		{
			nativeThrowable = native;
		}
		
		public override string StackTrace {
			get {
				// The Java stack trace is printed into a string writer and returned as text, so it
				// keeps Java's own format.
				var writer = new Java.IO.StringWriter ();
				var printWriter = new Java.IO.PrintWriter (writer);
				nativeThrowable.PrintStackTrace (printWriter);
				var localizedMessage = writer.ToString ();
				printWriter.Close ();
				return localizedMessage;
			}
		}

		public override string Message {
			get {
				return nativeThrowable.Message;
			}
		}
	}
	
    /// <summary>
    /// Installed as a Java uncaught-exception handler. Each throwable is wrapped in
    /// AndroidException and raised as NativeUnhandledException.
    /// </summary>
    internal class NativeUnhandledExceptionHandler : Java.Lang.Object, Java.Lang.Thread.IUncaughtExceptionHandler
	{
		public void UncaughtException (Java.Lang.Thread thread, Java.Lang.Throwable ex)
		{
			var mex = new AndroidException (ex);
			// The event is raised without a null check, so a subscriber must be attached before
			// this handler can run.
			NativeUnhandledException (this, new PortableUnhandledExceptionEventArgs (mex));
		}
		
		public event NativeUnhandledExceptionEvent NativeUnhandledException;
	}
	
    /// <summary>
    /// Collects system crash and diagnostic records from DropBoxManager, using the tags in
    /// DropBoxTags.
    /// </summary>
    internal static class NativeCrashManager
	{
		/// <summary>
		/// Prefers the entry's text, up to 131072 characters. Otherwise it reads the binary stream
		/// in 10024-byte blocks until about 512 KB and returns it Base64-encoded with the last flag
		/// set to true. It returns null when nothing could be read.
		/// </summary>
		static Log GetLogFromDropBoxEntry (DropBoxManager.Entry entry)
		{
			var text = entry.GetText (512 * 256);
			if (text != null) {
				return new Log (entry.Tag, entry.TimeMillis, text, false);
			}
			var inputStream = entry.InputStream;
			var bytes = new byte[0];
			try {
				if (inputStream != null) {
					var buffer = new List<byte[]> ();
					var bytesRead = 0;
					while (bytesRead < (512 * 1024)) {
					    byte[] block = new byte[10024];
					    var read = inputStream.Read (block, 0, block.Length);
						bytesRead += read;
						if (read < 1) {
							break;
						} else {
							Array.Resize (ref block, read);
							buffer.Add (block);
						}
					}
					if (buffer.Count > 0) {
						bytes = new byte[bytesRead];
						using (var memoryStream = new System.IO.MemoryStream (bytes)) {
							foreach (var block in buffer) {
								memoryStream.Write (block, 0, block.Length);
							}
						}
					}
				}
			} catch (Java.Lang.Exception ex) {
			} finally {
				// The entry stream is closed whether reading succeeded or threw.
				if (inputStream != null) {
					inputStream.Close ();
				}
			}
			if (bytes.Length > 0) {
				return new Log (entry.Tag, entry.TimeMillis, Convert.ToBase64String (bytes), true);
			}
			return null;
		}
		
		/// <summary>
		/// Returns entries from the last three minutes for every tag. It returns null when the
		/// dropbox service is missing and an empty list on any other failure.
		/// </summary>
		public static IEnumerable<Log> BuildCrashInfo (global::Android.Content.Context context)
		{
			try {
				var dropbox = context.GetSystemService (global::Android.Content.Context.DropboxService) as DropBoxManager;
				if (dropbox == null) {
					return null;
				}
				var time = new global::Android.Text.Format.Time ();
				time.SetToNow ();
				// Normalize carries a negative minute into the hour. For example, minute 1 minus 3
				// becomes minute 58 of the previous hour.
				time.Minute -= 3;
				time.Normalize (false);
				var lastEntryTimestamp = time.ToMillis (false);
				var logs = new List<Log> ();
				foreach (var tag in DropBoxTags) {
					var timestamp = lastEntryTimestamp;
					DropBoxManager.Entry entry;
					// GetNextEntry returns the first entry after the given time. Moving timestamp
					// forward after each entry therefore walks the entries one by one until none
					// are left.
					while ((entry = dropbox.GetNextEntry (tag, timestamp)) != null) {
						Log log = GetLogFromDropBoxEntry (entry);
						if (log == null) {
							// Entries that could not be read still move the timestamp forward, so
							// the loop cannot return the same entry again.
							timestamp = entry.TimeMillis;
							continue;
						}
						if (log.Contents != null) {
							logs.Add (log);
						}
						timestamp = log.Timestamp;
					}
				}
				return logs;
			} catch {
				return new List<Log> ();	
			}
		}
		
		/// <summary>
		/// The order of this list sets the order of the collected logs, which are grouped by tag.
		/// </summary>
		static readonly List<string> DropBoxTags = new List<string> {
			"system_app_anr",			// ANRs in system apps.  .
			"system_app_wtf",			// WTFs in system apps.  .
			"system_app_crash",			// Crashes in system apps.  .
			"system_server_anr",		// ANRs in system server.  .
			"system_server_wtf",		// WTFs in system server.  .
			"system_server_crash",		// Crashes in system server.  .
			"BATTERY_DISCHARGE_INFO",	// Dumps in the case of unexpected battery discharge.  
			"SYSTEM_RECOVERY_LOG",		// Recovery logs.  ,
			"SYSTEM_BOOT",				// A series of marker entries around boot.  .
			"SYSTEM_LAST_KMSG",			// Kernel log after boot-time crash.  . Dropbox Error = 81.
			"APANIC_CONSOLE",			// Console output after boot-time crash.  . Dropbox Error = 81.
			"APANIC_THREADS",			// Thread dump after boot-time crash.  . Dropbox Error = 81.
			"SYSTEM_RESTART",			// System restart .
			"SYSTEM_TOMBSTONE",			// Native crashes.  .
			"data_app_strictmode"		// StrictMode violations for third-party apps.  .
		};
	}
	
	/// <summary>
	/// One upload unit: the serialized data plus the endpoint and API revision it is sent to.
	/// </summary>
	internal class ApiBlob
	{
        public readonly string Endpoint;
        public readonly int ApiRevision;
        public readonly string DataString;
		/// <summary>
		/// Timestamp and InTimestampOrder are not serialized. They are filled only by the Envelope
		/// constructor and stay 0 when the string constructor is used.
		/// </summary>
		[JsonIgnore]
		public readonly long Timestamp;
		[JsonIgnore]
		public readonly long InTimestampOrder;
		
		public ApiBlob (string endpoint, int apiRevision, string dataString)
		{
			DataString = dataString;
			ApiRevision = apiRevision;
			Endpoint = endpoint;
		}

	        public ApiBlob (string endpoint, Envelope dataEnvelope)
		{
			Endpoint = endpoint;
			ApiRevision = dataEnvelope.ApiRevision;
			Timestamp = dataEnvelope.Timestamp;
			InTimestampOrder = dataEnvelope.InTimestampOrder;
			DataString = dataEnvelope.ToString ();
		}
	
		/// <summary>
		/// The hash is computed from the endpoint, revision and data string joined together, so two
		/// blobs with the same three values match.
		/// </summary>
		public override int GetHashCode ()
		{
			return (Endpoint + ApiRevision + DataString).GetHashCode ();
		}
		
		public override bool Equals (object obj)
		{
			// Two blobs are equal when their endpoint, revision and data string match.
			var other = obj as ApiBlob;
			return other != null && other.Endpoint == Endpoint && other.ApiRevision == ApiRevision && other.DataString == DataString;
		}
		
		public override string ToString ()
		{
			return string.Format ("{0}({1}): {2}", Endpoint, ApiRevision, DataString);
		}
		
		/// <summary>
		/// Builds a relative path with query parameters. For example, Endpoint "crash", key K and
		/// revision 3 give "crash?apikey=K&amp;apiRevision=3", with the key inserted as given.
		/// </summary>
		public string GetApiPath (string apiKey)
		{
			return string.Format ("{0}?apikey={1}&apiRevision={2}", Endpoint, apiKey, ApiRevision);
		}
	}
}
