/*
 * Runs MfsConnector against a fresh SQLite database file for each test, built from a schema script
 * copied next to the test binaries. One test writes a recording with two segments and a video file
 * record, then reads them back field by field. The other checks missing ids and database-assigned
 * recording ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using cymeDex.XTV;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    /// <summary>
    /// On a database made from the stand-in schema stubs/mfs_schema.sql.
    /// </summary>
    public class MfsConnectorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own random temp file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly MfsConnector mfs;

        public MfsConnectorTests()
        {
            var db = new SQLiteDatabase(path);
            // The schema script is run through GetDataTable, and its result table is discarded.
            db.GetDataTable(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mfs_schema.sql")));
            mfs = new MfsConnector(db);
        }

        public void Dispose()
        {
            // The connection is closed first so the file is no longer held open when it is
            // deleted.
            mfs.Close();
            File.Delete(path);
        }

        private static Segment NewSegment(long id, ulong startBytes)
        {
            // Every segment belongs to recording 7, starts id minutes in and ends at 30 hours and
            // 6000000000 bytes, values past a day and past 32 bits.
            return new Segment { SegementId = id, ShrecId = 7, StartTime = TimeSpan.FromMinutes(id), StartBytes = startBytes, EndTime = TimeSpan.FromHours(30), EndBytes = 6000000000UL };
        }

        [Fact]
        public void RecordingSegmentsAndVFile_RoundTrip()
        {
            // Sixty days and 5000000000 bytes check that times longer than a day and byte counts
            // beyond 32 bits survive storage.
            var item = new ShrecItem
            {
                ShrecId = 7, EndTime = TimeSpan.FromDays(60), EndBytes = 5000000000UL, Path = @"\REC00001\VIDEO.TS",
                isToBeDeleted = true, ShrecStatus = 3, ShrecType = 1, isGarbageCollectionNeeded = false,
                Segments = new List<Segment> { NewSegment(1, 0), NewSegment(2, 4294967296UL) }
            };
            // The video file record refers to this recording through VfileShrecId 7.
            mfs.InsertShrec(item);
            // 8589934593 is 2^33 + 1, so both a high bit and the lowest bit must survive the round
            // trip.
            mfs.InsertVFile(new VfileRecord
            {
                VfileID = 11, VfileShrecId = 7, FileStartTime = TimeSpan.FromSeconds(90), FileEndTime = TimeSpan.FromHours(2),
                FileStartByte = 8589934593UL, FileEndByte = 9000000000UL, isTemp = true, vFileStatus = 2
            });

            var read = Assert.Single(mfs.GetShrecItems());
            Assert.Equal(7, read.ShrecId);
            Assert.Equal(item.EndTime, read.EndTime);
            Assert.Equal(item.EndBytes, read.EndBytes);
            Assert.Equal(item.Path, read.Path);
            Assert.True(read.isToBeDeleted);
            Assert.False(read.isGarbageCollectionNeeded);
            Assert.Equal(new[] { 3L, 1L }, new[] { read.ShrecStatus, read.ShrecType });
            // Segments come back in insertion order: index 1 is segment 2, starting at 4294967296
            // bytes and minute 2.
            Assert.Equal(2, read.Segments.Count);
            Assert.Equal(4294967296UL, read.Segments[1].StartBytes);
            Assert.Equal(TimeSpan.FromMinutes(2), read.Segments[1].StartTime);
            Assert.Equal(TimeSpan.FromHours(30), read.Segments[0].EndTime);
            Assert.Equal(6000000000UL, read.Segments[0].EndBytes);
            // GetShrecItem by id returns the same recording.
            Assert.Equal(item.Path, mfs.GetShrecItem(7).Path);

            var vfile = mfs.GetVFileRecord(11);
            Assert.Equal(7, vfile.VfileShrecId);
            Assert.Equal(TimeSpan.FromSeconds(90), vfile.FileStartTime);
            Assert.Equal(TimeSpan.FromHours(2), vfile.FileEndTime);
            Assert.Equal(8589934593UL, vfile.FileStartByte);
            Assert.Equal(9000000000UL, vfile.FileEndByte);
            Assert.True(vfile.isTemp);
            Assert.Equal(2, vfile.vFileStatus);
        }

        [Fact]
        public void MissingIds_GiveNullOrThrow_AndShrecIdZeroLetsTheDatabaseChoose()
        {
            // A missing recording returns null, while a missing video file record throws
            // ArgumentOutOfRangeException.
            Assert.Null(mfs.GetShrecItem(42));
            Assert.Throws<ArgumentOutOfRangeException>(() => mfs.GetVFileRecord(42));

            // ShrecId 0 lets the database assign the id.
            mfs.InsertShrec(new ShrecItem { ShrecId = 0, Path = "A", Segments = new List<Segment>() });
            mfs.InsertShrec(new ShrecItem { ShrecId = 0, Path = "B", Segments = new List<Segment>() });
            var items = mfs.GetShrecItems();
            Assert.Equal(2, items.Count);
            // Both rows got nonzero, distinct ids and are listed in insertion order, so items[1]
            // is B.
            Assert.NotEqual(0, items[0].ShrecId);
            Assert.NotEqual(items[0].ShrecId, items[1].ShrecId);
            // GetShrecItem takes an int, so the long id is cast.
            Assert.Equal("B", mfs.GetShrecItem((int)items[1].ShrecId).Path);
        }
    }
}
