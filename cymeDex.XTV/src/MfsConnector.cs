/*
 * Maps the MFS_SHREC, MFS_SHRECS_SEG and MFS_VFILE tables of a SQLite database to ShrecItem,
 * Segment and VfileRecord objects and back. Reads run SQL through the shared database object and
 * pass the rows to private parsers, which also query the segments of each shrec. Writes flatten an
 * object into a column-to-string dictionary for Insert, splitting each 64-bit time or byte value
 * into high and low 32-bit columns with ToHighLow. Reads rebuild those values with ParseHighLow.
 * Times are stored as whole milliseconds and flags as 1 or 0, and Close releases the database when
 * the work is done.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace cymeDex.XTV
{
    public class MfsConnector
    {
        /// <summary>
        /// Single database handle used by every query and insert; Close closes it whichever
        /// constructor supplied it.
        /// </summary>
        private SQLiteDatabase _mfsDB;

        /// <summary>
        /// Creates its own database object from the given file name.
        /// </summary>
        public MfsConnector(string fileName)
        {
            _mfsDB = new SQLiteDatabase(fileName);
        }

        /// <summary>
        /// Wraps a database object made elsewhere; Close on this connector still closes it, so the
        /// caller must not expect to keep using it afterwards.
        /// </summary>
        public MfsConnector(SQLiteDatabase database)
        {
            _mfsDB = database;
        }

        public List<ShrecItem> GetShrecItems()
        {
            var sql = "SELECT * FROM MFS_SHREC";
            var rows = _mfsDB.GetDataTable(sql);
            return ParseShrecItems(rows.Rows);
        }

        /// <summary>
        /// Returns the first parsed row, or null when no shrec has that id.
        /// </summary>
        public ShrecItem GetShrecItem(int shrecId)
        {
            var sql = string.Format("SELECT * FROM MFS_SHREC WHERE shrecId = {0}", shrecId);
            var rows = _mfsDB.GetDataTable(sql);

            var items = ParseShrecItems(rows.Rows);

            return items.Count == 0 ? null : items[0];
        }

        /// <summary>
        /// Expects at least one match: with no row, hits is empty and indexing it throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public VfileRecord GetVFileRecord(int vFileId)
        {
            var sql = string.Format("SELECT * FROM MFS_VFILE WHERE vfileId = {0}", vFileId);
            var rows = _mfsDB.GetDataTable(sql);

            var hits = ParseVFileRecords(rows.Rows);

            return hits[0];
        }

        public void InsertVFile(VfileRecord record)
        {
            var data = new Dictionary<string,string>();
            data["vfileId"] = record.VfileID.ToString();
            data["vfileShrecId"] = record.VfileShrecId.ToString();

            // TotalMilliseconds is a double, and the cast drops the fractional part, so 1500.7 ms
            // is stored as 1500 and split into high 0 and low 1500.
            var startTimeHighLow = ToHighLow((ulong) record.FileStartTime.TotalMilliseconds);
            data["vfileMdiStartTimeHigh"] = startTimeHighLow[0].ToString();
            data["vfileMdiStartTimeLow"] = startTimeHighLow[1].ToString();

            var endTimeHighLow = ToHighLow((ulong)record.FileEndTime.TotalMilliseconds);
            data["vfileMdiEndTimeHigh"] = endTimeHighLow[0].ToString();
            data["vfileMdiEndTimeLow"] = endTimeHighLow[1].ToString();

            var startBytesHighLow = ToHighLow(record.FileStartByte);
            data["vfileMdiStartBytesHigh"] = startBytesHighLow[0].ToString();
            data["vfileMdiStartBytesLow"] = startBytesHighLow[1].ToString();

            var endBytesHighLow = ToHighLow(record.FileEndByte);
            data["vfileMdiEndBytesHigh"] = endBytesHighLow[0].ToString();
            data["vfileMdiEndBytesLow"] = endBytesHighLow[1].ToString();

            // Booleans are written as 1 or 0 and read back as true only when the column equals 1.
            data["isTemp"] = record.isTemp ? "1" : "0";
            data["vfileStatus"] = record.vFileStatus.ToString();

            _mfsDB.Insert("MFS_VFILE", data);
        }

        public void InsertShrec(ShrecItem item)
        {
            var shrecData = new Dictionary<string, string>();
            // When ShrecId is 0 the column is left out of the insert, so the row takes whatever
            // value the table supplies for it.
            if (item.ShrecId != 0)
            {
                shrecData["shrecId"] = item.ShrecId.ToString();
            }

            var endTimeHighLow = ToHighLow((ulong) item.EndTime.TotalMilliseconds);
            shrecData["shrecMdiEndTimeHigh"] = endTimeHighLow[0].ToString();
            shrecData["shrecMdiEndTimeLow"] = endTimeHighLow[1].ToString();


            var endBytesHighLow = ToHighLow(item.EndBytes);
            shrecData["shrecMdiEndBytesHigh"] = endBytesHighLow[0].ToString();
            shrecData["shrecMdiEndBytesLow"] = endBytesHighLow[1].ToString();

            shrecData["pfilePath"] = item.Path;
            shrecData["isToBeDeleted"] = item.isToBeDeleted ? "1" : "0";
            shrecData["shrecStatus"] = item.ShrecStatus.ToString();
            shrecData["shrecType"] = item.ShrecType.ToString();
            shrecData["isGcNeeded"] = item.isGarbageCollectionNeeded ? "1" : "0";

            _mfsDB.Insert("MFS_SHREC", shrecData);

            // Segments are inserted after the shrec row, one insert per segment, and each carries
            // the ShrecId stored on that segment.
            foreach (var segment in item.Segments)
            {
                var segmentData = new Dictionary<string, string>();
                segmentData["segmentId"] = segment.SegementId.ToString();
                segmentData["shrecId"] = segment.ShrecId.ToString();

                var segStartTimeHighLow = ToHighLow((ulong)segment.StartTime.TotalMilliseconds);
                segmentData["segStartTimeHigh"] = segStartTimeHighLow[0].ToString();
                segmentData["segStartTimeLow"] = segStartTimeHighLow[1].ToString();

                var segmentStartBytesHighLow = ToHighLow(segment.StartBytes);
                segmentData["segStartBytesHigh"] = segmentStartBytesHighLow[0].ToString();
                segmentData["segStartBytesLow"] = segmentStartBytesHighLow[1].ToString();

                var segmentEndTimeHighLow = ToHighLow((ulong)segment.EndTime.TotalMilliseconds);
                segmentData["segEndTimeHigh"] = segmentEndTimeHighLow[0].ToString();
                segmentData["segEndTimeLow"] = segmentEndTimeHighLow[1].ToString();

                var segEndBytesHighLow = ToHighLow(segment.EndBytes);
                segmentData["segEndBytesHigh"] = segEndBytesHighLow[0].ToString();
                segmentData["segEndBytesLow"] = segEndBytesHighLow[1].ToString();

                _mfsDB.Insert("MFS_SHRECS_SEG", segmentData);
            }
        }

        #region Parse Raw Data

        private List<ShrecItem> ParseShrecItems(DataRowCollection rows)
		{
            List<ShrecItem> shrecItems = new List<ShrecItem>();
            foreach (DataRow row in rows)
            {
                ShrecItem shrecItem = new ShrecItem();

                // Each unboxing cast requires the column to come back as Int64; any other stored
                // type throws InvalidCastException.
                shrecItem.ShrecId = (long)row["shrecId"];
                // The stored value is whole milliseconds, and multiplying by 10000 turns it into
                // TimeSpan ticks, so 2500 ms becomes 25,000,000 ticks.
                shrecItem.EndTime = new TimeSpan((long)ParseHighLow((long)row["shrecMdiEndTimeHigh"], (long)row["shrecMdiEndTimeLow"]) * 10000);
                shrecItem.EndBytes = ParseHighLow((long)row["shrecMdiEndBytesHigh"], (long)row["shrecMdiEndBytesLow"]);
                shrecItem.Path = (string)(row["pfilePath"]);
                shrecItem.isToBeDeleted = ((long)row["isToBeDeleted"]) == 1;
                shrecItem.ShrecStatus = (long)row["shrecStatus"];
                shrecItem.ShrecType = (long)row["shrecType"];
                shrecItem.isGarbageCollectionNeeded = ((long)row["isGcNeeded"]) == 1;

                //create segments
                string segmentSql = string.Format("SELECT * FROM MFS_SHRECS_SEG WHERE shrecId = '{0}'", shrecItem.ShrecId.ToString());
                // One further query per shrec row loads its segments by matching shrecId, and they
                // are kept in the order the table returns them.
                DataTable segments = _mfsDB.GetDataTable(segmentSql);
                shrecItem.Segments = new List<Segment>();
                foreach (DataRow segment in segments.Rows)
                {
                    Segment seg = new Segment();
                    seg.SegementId = (long)segment["segmentId"];
                    seg.ShrecId = (long)segment["shrecId"];
                    seg.StartTime = new TimeSpan((long)ParseHighLow((long)segment["segStartTimeHigh"], (long)segment["segStartTimeLow"]) * 10000);
                    seg.StartBytes = ParseHighLow((long)segment["segStartBytesHigh"], (long)segment["segStartBytesLow"]);
                    seg.EndTime = new TimeSpan((long)ParseHighLow((long)segment["segEndTimeHigh"], (long)segment["segEndTimeLow"]) * 10000);
                    seg.EndBytes = ParseHighLow((long)segment["segEndBytesHigh"], (long)segment["segEndBytesLow"]);
                    shrecItem.Segments.Add(seg);
                }

                shrecItems.Add(shrecItem);
            }          
            return shrecItems;
		}

        private List<VfileRecord> ParseVFileRecords(DataRowCollection rows)
        {
            var vFileRecords = new List<VfileRecord>();
            foreach (DataRow row in rows)
            {
                var vfile = new VfileRecord();
                vfile.VfileID = (long)row["vfileId"];
                vfile.FileStartByte = ParseHighLow((long)row["vfileMdiStartBytesHigh"], (long)row["vfileMdiStartBytesLow"]);
                vfile.FileEndByte = ParseHighLow((long)row["vfileMdiEndBytesHigh"], (long)row["vfileMdiEndBytesLow"]);
                // Unlike shrec times, vfile times are cast to int and passed as the milliseconds
                // argument of the five-part TimeSpan constructor.
                vfile.FileStartTime = new TimeSpan(0, 0, 0, 0, (int)ParseHighLow((long)row["vfileMdiStartTimeHigh"], (long)row["vfileMdiStartTimeLow"]));
                vfile.FileEndTime = new TimeSpan(0, 0, 0, 0, (int)ParseHighLow((long)row["vfileMdiEndTimeHigh"], (long)row["vfileMdiEndTimeLow"]));
                vfile.VfileShrecId = (long)row["vfileShrecId"];
                vfile.isTemp = ((long)row["isTemp"]) == 1;
                vfile.vFileStatus = (long)row["vfileStatus"];
                vFileRecords.Add(vfile);
            }

            return vFileRecords;
        }

        #region HighLowHelpers

        /// <summary>
        /// Rebuilds a 64-bit value from two columns, and the unchecked casts keep only the low 32
        /// bits of each long. Example: high 1 and low 5 give (1 &lt;&lt; 32) | 5 = 4294967301.
        /// </summary>
        private ulong ParseHighLow(long high, long low)
        {
            unchecked
            {
                var h = (uint)high;
                var l = (uint)low;
                return (((ulong)h) << 32) | l;
            }
        }

        /// <summary>
        /// Inverse of ParseHighLow: index 0 holds the upper 32 bits and index 1 the lower 32 bits.
        /// Example: 4294967301 gives {1, 5}.
        /// </summary>
        private uint[] ToHighLow(ulong number)
        {
            return new[]{(uint)((number & 0xFFFFFFFF00000000) >> 32), (uint)(number & 0x00000000FFFFFFFF)};
        }

        /// <summary>
        /// Counts the value as seconds after the Unix epoch, and the result has
        /// DateTimeKind.Unspecified. For example, 86400 gives exactly one day after the epoch.
        /// </summary>
        private DateTime ParseTimestamp(long timestamp)
        {
            var start = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return start.AddSeconds(timestamp);
        }

        #endregion

        #endregion

        /// <summary>
        /// Closes the database handle, including one that was passed in to the constructor.
        /// </summary>
        public void Close()
        {
            _mfsDB.Close();
        }
    }
}
