/*
 * Uploads journals to the collector endpoint. QueueCommunication runs one attempt on a background
 * task, which probes the network, drains older journals stored on disk from oldest to newest, then
 * posts the current journal gzip-compressed. A failure comes back as a result carrying the
 * exception and the journal, so the caller can keep the data. A busy flag rejects a second attempt
 * while one runs.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
	class CommunicationWorker
	{
		public struct CommunicationResult{
			public Exception Exception;
			public Journal QueuedJournal;
			public static CommunicationResult Failure(Exception failure, Journal journal)
			{
				return new CommunicationResult{Exception = failure, QueuedJournal =  journal};
			}
			public static CommunicationResult Success()
			{
				return new CommunicationResult();
			}
		}

		/// <summary>
		/// Matches blank text and bare brackets, so "[]" or " [ ] " is skipped while "[{}]" is
		/// sent.
		/// </summary>
		static readonly Regex emptyJournal = new Regex (@"^\s*\[?\s*\]?\s*$");
		readonly INetworkAvailability networkAvailability;
		readonly IWebPoster webPoster;
		bool communicationQueued;
		const int queueWaitTime = 5000;
		readonly string apiKey;

		public bool IsBusy {
			get {
				return communicationQueued;
			}
		}

		public CommunicationWorker(string apiKey) : this(apiKey, new NetworkAvailability(Device.PlatformServices.CreateWebPoster()), Device.platformServices.CreateWebPoster())
		{
		}

		public CommunicationWorker(string apiKey, INetworkAvailability networkAvailability) : this(apiKey, networkAvailability, Device.platformServices.CreateWebPoster())
		{
		}

		public CommunicationWorker(string apiKey, INetworkAvailability networkAvailability, IWebPoster webPoster)
		{
			this.networkAvailability = networkAvailability;
			this.apiKey = apiKey;
			this.webPoster = webPoster;
		}

		/// <summary>
		/// Do the NetworkCommunication
		/// </summary>
		/// <param name="upstreamedData">The journal retrieved from the API</param>
		public Task<CommunicationResult> QueueCommunication(Journal upstreamedData)
		{
			if (communicationQueued) {
				// The journal is handed back inside the failure so it is not lost; Core puts it
				// back into its cache.
				CommunicationResult communicationResult = CommunicationResult.Failure(new Exception ("Communication already queued."), upstreamedData);
				return Utilities.GetCompletedTask (communicationResult);
			}

			communicationQueued = true;
			return new TaskFactory<CommunicationResult>().StartNew(() => {
				CommunicationResult result;
				try {
					result = AttemptCommunication(upstreamedData);
				}
				catch(Exception e) {
					result = CommunicationResult.Failure(e, upstreamedData);
				}
				communicationQueued = false;
				return result;
			});
		}

		void SendData(string data)
		{
			// Do _NOT_ send the journal data if it is an empty array
			if(String.IsNullOrWhiteSpace(data) || emptyJournal.IsMatch(data))
				return;

			string endpoint = String.Format("{0}/{1}?apikey={2}", "https://collector.example/api", "collected", apiKey);
			webPoster.WebPostString(endpoint, data, WebPosterCompression.GZip);
		}

		/// <summary>
		/// Clears out the pending logs,exceptions,crashes
		/// </summary>
		/// <returns>true if all pending logs were sent</returns>
		public bool SendOldJournals()
		{
			// if the network is not available
			if (!networkAvailability.IsActive)
				return false;

			// Read all diskimages
			var oldestJournalFilename = JournalManager.GetOldestJournalFilenameFromConfigDirectory(apiKey);
			// Each pass reads the oldest remaining journal and deletes it only after SendData
			// returns; an exception from SendData leaves the file for the next attempt. If the
			// network drops mid-loop, false is returned and the rest stays on disk.
			while(oldestJournalFilename != null)
			{
				if (!networkAvailability.IsActive)
					return false;

				var oldestJournal = IOWriter.ReadDiskImage(oldestJournalFilename.JournalName);

				// if we are able to send, then delete the file
				SendData(oldestJournal);

				JournalManager.DeleteJournal(oldestJournalFilename.JournalName);

				// Get the next file before returning to top of loop
				oldestJournalFilename = JournalManager.GetOldestJournalFilenameFromConfigDirectory(apiKey);
			}

			return true;
		}

		CommunicationResult AttemptCommunication(Journal upstreamedData)
		{
			// Blocks until the probe finishes so IsActive reflects its outcome. The current
			// journal is sent only if every old journal was drained and the network is still up.
			var communicationTask = networkAvailability.TestCommunication("https://collector.example/api");
			communicationTask.Wait();
			if(networkAvailability.IsActive)
			{
				if(SendOldJournals())
				{
					// recheck for conneciton just because it might take a little while
					if (networkAvailability.IsActive) {
						try {
							SendData(upstreamedData.JsonRepresentation);
						} catch(Exception e) {
							return CommunicationResult.Failure(e, upstreamedData);
						}
						return CommunicationResult.Success ();
					}
				}
			}

			return CommunicationResult.Failure(new Exception (networkAvailability.IsActiveReason), upstreamedData);
		}
	}
}
