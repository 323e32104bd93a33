/*
 * Keeps a string in memory and persists it to a disk image named by id: by default only its hash
 * is written, and with DoNotHash the string itself. Update compares hashes to skip unchanged data.
 * It then writes at once, or through one delayed flush that batches rapid updates. A shared lock
 * serialises the read in the constructor, updates and disk writes.
 */
using System;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Saves a string to disk and retains it in memory.
	/// Only writes to disk when updated with new data
	/// </summary>
	internal class CachedString
	{
		private string hash;
		private string cache = "";
		private readonly string id;
		private readonly object lockObj = new object ();
		private volatile bool flushQueued;
		public readonly bool DoNotHash;

		public delegate void SavedEventHandler(object sender);
		public event SavedEventHandler FlushedToDisk;

		/// <summary>
		/// Create based on the given disk image
		/// </summary>
		public CachedString (string id, bool doNotHash = false)
		{
			DoNotHash = doNotHash;

			lock (lockObj) {
				// In hash mode only the hash is restored from disk, so ToString returns an empty
				// string until the first Update.
				try {
					if (DoNotHash)
						cache = IOWriter.ReadDiskImage (id);
					else
						hash = IOWriter.ReadDiskImage (id);
				} catch (System.IO.FileNotFoundException) {
					hash = "";
					cache = "";
				} catch (System.IO.IOException) {
					hash = "";
					cache = "";
					// File is removed, it should be again created next time.
					Device.PlatformServices.DeleteFile (id);
				} catch (Exception ex) {
					Device.PlatformServices.LogWarning (string.Format ("Unexpected exception when reading disk image ({0}): {1}", id, ex.Message));
					hash = "";
					cache = "";
					Device.platformServices.DeleteFile (id);
				}
			}

			flushQueued = false;
			this.id = id;
		}

		public override string ToString ()
		{
			return cache;
		}

		/// <summary>
		/// Update the value, only write to disk if a change has occured
		/// </summary>
		public bool Update(string data, bool sync = false)
		{
			lock (lockObj) {
				if (!DoNotHash) {
					var tempHash = ComputeHash (data);

					// Equal hashes mean the data is unchanged, so nothing is written and false is
					// returned; in DoNotHash mode every update is written.
					if (string.Compare (tempHash, hash) == 0)
						return false;

					hash = tempHash;
				}
				cache = data;

				if (sync)
					FlushToDisk (false);
				else
					QueueFlush ();

				return true;
			}
		}

		private void QueueFlush()
		{
			// At most one delayed flush is pending at a time. It writes the latest value, so all
			// updates within its one-second window reach disk in a single write.
			if (flushQueued)
				return;

			flushQueued = true;
			Utilities.Delay (1000).ContinueWith (task => {
				flushQueued = false;
				FlushToDisk(true);
			});
		}

		private void FlushToDisk(bool fireEvent)
		{
			lock (lockObj) {
				IOWriter.WriteDiskImage (id, DoNotHash ? cache : hash);

				if (fireEvent && FlushedToDisk != null)
					FlushedToDisk (this);
			}
		}

		private static string ComputeHash(string data)
		{
			return Device.PlatformServices.GenerateHash (data);
		}
	}
}
