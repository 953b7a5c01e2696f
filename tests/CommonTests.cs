/*
 * Checks three common helpers. The static Logger filters by level and raises LogUpdated with the
 * kept item as sender, the DOS date converters round-trip, and the endian reader and writer choose
 * byte order from their flag. The Logger test changes process-wide state, so it restores both the
 * level and the handler afterwards.
 */
using System;
using System.IO;
using pHM.DVBLib.Common;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Logger_KeepsOnlyLevelsInLogLevel_AndRaisesLogUpdatedWithTheItem()
        {
            var saved = Logger.LogLevel;
            object sender = null;
            // The handler records the sender, which is the log item itself; it stays null while
            // nothing passes the level filter.
            EventHandler handler = (s, e) => sender = s;
            Logger.LogUpdated += handler;
            try
            {
                // LogLevels is a flag set, and Info is not in it, so the next item must be
                // dropped.
                Logger.LogLevel = LogLevels.Error | LogLevels.Warning;
                Logger.AddLogItem("filtered out", "CommonTests", LogLevels.Info);
                Assert.Null(sender);

                Logger.AddLogItem("kept line", "CommonTests", LogLevels.Error, new IOException("disk gone"));
                // The item's text carries the level, the source, the message and the exception's
                // message.
                var line = sender.ToString();
                Assert.Contains("Error", line);
                Assert.Contains("CommonTests", line);
                Assert.Contains("kept line", line);
                Assert.Contains("disk gone", line);
                var text = Logger.GetLogText(true);
                Assert.Contains("kept line", text);
                Assert.DoesNotContain("filtered out", text);
            }
            finally
            {
                Logger.LogUpdated -= handler;
                // Restoring in finally keeps other tests from inheriting the filter or the handler
                // when an assertion fails.
                Logger.LogLevel = saved;
            }
        }

        [Fact]
        public void DosDates_RoundTrip_AndDateZeroIsMinValue()
        {
            var when = new DateTime(2024, 5, 17, 13, 45, 30);
            // DosToDateTime takes the two words in the reverse of the array's order; an even
            // seconds value round-trips exactly because DOS times store seconds in two-second
            // steps.
            ushort[] dos = Misc.DateTimeToDos(when);
            Assert.Equal(when, Misc.DosToDateTime(dos[1], dos[0]));
            // Both words zero map to DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, Misc.DosToDateTime(0, 0));
        }

        [Fact]
        public void EndianReaderAndWriter_AreBigEndianUnlessLittleIsSet()
        {
            var ms = new MemoryStream();
            // With the little flag false the writer puts the high byte first.
            new BinaryWriterEndian(ms, false).Write(0x01020304u);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ms.ToArray());

            ms.Position = 0;
            Assert.Equal(0x01020304u, new BinaryReaderEndian(ms, false).ReadUInt32());
            ms.Position = 0;
            Assert.Equal(EndianSwap.SwapByteOrder(0x01020304u), new BinaryReaderEndian(ms, true).ReadUInt32());
            Assert.Equal(0x04030201u, EndianSwap.SwapByteOrder(0x01020304u));
        }
    }
}
