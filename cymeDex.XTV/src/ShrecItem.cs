/*
 * Plain property holders for rows of the recording tables: a ShrecItem carries its segments in a
 * list, and Segment and VfileRecord point back to a recording through their own shrec id fields.
 * Times are held as TimeSpan and byte offsets as ulong, and the tests round-trip values past a day
 * and past 32 bits.
 */
using System;
using System.Collections.Generic;

namespace cymeDex.XTV
{
    /// <summary>
    /// A recording (MFS_SHREC row) with its segments.
    /// </summary>
    public class ShrecItem
    {
        /// <summary>
        /// Zero lets the database assign the id on insert, as the connector tests show.
        /// </summary>
        public long ShrecId { get; set; }
        public TimeSpan EndTime { get; set; }
        public ulong EndBytes { get; set; }
        public string Path { get; set; }
        public bool isToBeDeleted { get; set; }
        public long ShrecStatus { get; set; }
        public long ShrecType { get; set; }
        public bool isGarbageCollectionNeeded { get; set; }
        public List<Segment> Segments { get; set; }
    }

    /// <summary>
    /// A segment of a recording (MFS_SHRECS_SEG row).
    /// </summary>
    public class Segment
    {
        public long SegementId { get; set; }
        /// <summary>
        /// Holds the ShrecId of the recording this segment belongs to.
        /// </summary>
        public long ShrecId { get; set; }
        public TimeSpan StartTime { get; set; }
        public ulong StartBytes { get; set; }
        public TimeSpan EndTime { get; set; }
        public ulong EndBytes { get; set; }
    }

    /// <summary>
    /// A video file of a recording (MFS_VFILE row).
    /// </summary>
    public class VfileRecord
    {
        public long VfileID { get; set; }
        public long VfileShrecId { get; set; }
        public TimeSpan FileStartTime { get; set; }
        public TimeSpan FileEndTime { get; set; }
        public ulong FileStartByte { get; set; }
        public ulong FileEndByte { get; set; }
        public bool isTemp { get; set; }
        public long vFileStatus { get; set; }
    }

    public enum AudioTypes
    {
    }

    public enum Genres
    {
    }
}
