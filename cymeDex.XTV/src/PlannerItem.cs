/*
 * Holds the data for one planner entry as settable properties with no logic of their own. The data
 * runs from content and event identifiers through display flags, channel and genre details to push
 * publishing and expiry times. It links to storage records through ShrecItem and VfileRecord, the
 * same types MfsConnector reads and writes, though nothing here fills them.
 */
using System;

namespace cymeDex.XTV
{
	public class PlannerItem
	{
		#region Fields
		/// <summary>
		/// Every member is an auto-property with no validation, so an unset one keeps its default
		/// value: false, 0, null, DateTime.MinValue or TimeSpan.Zero.
		/// </summary>
		public bool isSelected { get; set; }
		public long ContentID { get; set; }
        public long Size { get; set; }
		public string SrecLocator { get; set; }
		/// <summary>
		/// The offsets are unsigned 64-bit values, the same type that ParseHighLow returns for byte
		/// positions.
		/// </summary>
		public ulong VFileStartOffset { get; set; }
		public ulong VFileEndOffset { get; set; }
		public string VfileLocator { get; set; }
		public long VfileId { get; set; }
		public string FolderName { get; set; }
		public string VideoFilePath { get; set; }
		public bool isViewed { get; set; }
		public long LastPosition { get; set; }
		public long EventID { get; set; }
		public string EventLocator { get; set; }
		public DateTime StartTime { get; set; }
		public string EventName { get; set; }
        public string SortEventName { get; set; }
		public bool hasSubtitles { get; set; }
		public bool AllowCopyToPlanner { get; set; }
		public bool CanExpireFromPlanner { get; set; }
		public bool isHighDefinition { get; set; }
		public bool hasAudioDescription { get; set; }
		public bool isCopyProtected { get; set; }
		public bool isDisappeared { get; set; }
		public bool isIPPV { get; set; }
		public bool isOPPV { get; set; }
		public bool isLinked { get; set; }
		public bool isAnalogTapingAllowed { get; set; }
		public bool isMonitoringStopped { get; set; }
		public bool isEITArrived { get; set; }
		public bool PushHasValidTrailer { get; set; }
		public bool isWideScreen { get; set; }
		public bool isEncrypted { get; set; }
        public bool isScheduleChanged { get; set; }
		public string MarketingMessage { get; set; }
		public AudioTypes AudioType { get; set; }
		public TimeSpan Duration { get; set; }
		public string ChannelName { get; set; }
		public long ChannelNumber { get; set; }
		public long GenreID { get; set; }
		public long SubGenreID { get; set; }
		public Genres Genre { get; set; }
		public string Synopsis { get; set; }
		public long EntitlementID { get; set; }
		public long Count { get; set; }
		public long SeriesID { get; set; }
		public long EstBitRate { get; set; }
		public long PurchasePacketsInfoID { get; set; }
		public DateTime StopMonitorTime { get; set; }
		public DateTime PushPublishTime { get; set; }
		public DateTime PushExpiryStart { get; set; }
		public DateTime PushExpiryEnd { get; set; }
		public string PushLocator { get; set; }
		public TimeSpan PushTrailerDuration { get; set; }
        public long PushTrailerOffset { get; set; }
		public long ServiceTypeID { get; set; }
		public long ParentalRating { get; set; }
	    /// <summary>
	    /// Both record references stay null until a caller sets them.
	    /// </summary>
	    public ShrecItem ShrecItem { get; set; }
	    public VfileRecord VFileRecord { get; set; }

		#endregion
	}
}
