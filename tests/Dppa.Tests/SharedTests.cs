/*
 * Covers the shared helpers without the service: CPU id decoding, TAT log validation and power
 * setting parsing, and the Logger's queued event delivery. The log tests build their input with
 * TatLog.Make and edit its text before parsing. The logger tests each take their own channel
 * numbers, so Logger.GetInstance hands them separate loggers. Because entries reach handlers only
 * some time after logging, those tests poll with bounded sleeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    public class SharedTests
    {
        /// <summary>
        /// The first row carries eight more leading characters than the others, so ids are accepted
        /// with or without that prefix. Near-miss ids, free text and null all decode as
        /// Unidentified.
        /// </summary>
        [Theory]
        [InlineData("BFEBFBFF000806C0", CpuPlatform.TGLUP3UP4)]
        [InlineData("000806D0", CpuPlatform.TGLH)]
        [InlineData("000A0652", CpuPlatform.CMLH)]
        [InlineData("000A0661", CpuPlatform.CMLU6)]
        [InlineData("000806EC", CpuPlatform.CMLU4U2)]
        [InlineData("000706E5", CpuPlatform.ICL)]
        [InlineData("000806EB", CpuPlatform.WHL)]
        [InlineData("000906ED", CpuPlatform.CFL)]
        [InlineData("000806EA", CpuPlatform.KBLR)]
        [InlineData("000906E9", CpuPlatform.KBLHS)]
        [InlineData("000806E9", CpuPlatform.KBLYU)]
        [InlineData("000806C1", CpuPlatform.Unidentified)]
        [InlineData("000906E0", CpuPlatform.Unidentified)]
        [InlineData("not a cpu id", CpuPlatform.Unidentified)]
        [InlineData(null, CpuPlatform.Unidentified)]
        public void DecodeCpuIdNamesThePlatformOfEachFamilySixModelAndStepping(string cpuId, CpuPlatform platform)
        {
            Assert.Equal(platform, Utilities.DecodeCpuId(cpuId));
            // IsSupportedPlatform, checked against the full supported list, must agree with
            // whether DecodeCpuId found a platform.
            Assert.Equal(platform != CpuPlatform.Unidentified, Utilities.IsSupportedPlatform(cpuId, Utilities.GetAllSupportedPlatform()));
        }

        [Fact]
        public void ValidateRequiredColumnNamesTheFirstMissingColumnOrPattern()
        {
            // An unedited log passes and throws nothing.
            new TatLogParser(TatLog.Make(15, false)).ValidateRequiredColumn();

            var missing = Assert.Throws<InvalidDataException>(() => new TatLogParser(TatLog.Make(15, false, omit: "Power-Package Power(Watts)")).ValidateRequiredColumn());
            // The message names the missing column inside single quotes.
            Assert.Contains("'Power-Package Power(Watts)'", missing.Message);

            // Renaming channels 1 and 2 to 7 and 8 leaves no thermocouple column the validation
            // accepts. The "(" in each search text keeps the replace on the column names.
            var log = TatLog.Encoding.GetString(TatLog.Make(15, false))
                .Replace("Phidget-1-Thermocouple-1(", "Phidget-1-Thermocouple-7(").Replace("Phidget-1-Thermocouple-2(", "Phidget-1-Thermocouple-8(");
            missing = Assert.Throws<InvalidDataException>(() => new TatLogParser(TatLog.Encoding.GetBytes(log)).ValidateRequiredColumn());
            Assert.Contains("Thermocouple", missing.Message);

            // This renames every "-temp(Degree C)" column, including the participant's, so only
            // the stricter validation (true) fails and the lenient one (false) passes.
            log = TatLog.Encoding.GetString(TatLog.Make(15, false)).Replace("-temp(Degree C)", "-temperature");
            var withoutParticipants = new TatLogParser(TatLog.Encoding.GetBytes(log));
            Assert.Throws<InvalidDataException>(() => withoutParticipants.ValidateRequiredColumn(true));
            withoutParticipants.ValidateRequiredColumn(false);
        }

        [Fact]
        public void OverridePowerSettingReadsEnabledLimitsFromDataRowFour()
        {
            // Both separators are split on because AppendLine writes Environment.NewLine.
            var lines = TatLog.Encoding.GetString(TatLog.Make(15, false)).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            var header = lines[0].Split(',').ToList();
            // lines[0] is the header and lines[1] the skipped row: data row 4 is lines[6]
            var row = lines[6].Split(',');
            // Only this row gets 12.5 while every other row keeps 15, so reading 12.5 shows the
            // parser takes its values from this row.
            row[header.IndexOf(TatLogParserExt.HeaderMsrPl1)] = "12.5";
            // Disabling MMIO PL1 in this row is what makes MmioPl1 and MmioTau come back null.
            row[header.IndexOf(TatLogParserExt.HeaderMmioPl1Enable)] = "No";
            lines[6] = string.Join(",", row);
            // The inserted row has a different column count and pushes the edited row down one
            // line. The expectations only hold if the parser passes over such a row, so that the
            // edited row still counts as data row four.
            lines.Insert(3, "a row,of another width");

            // PeciPl1 and MmioTau start at 1, so the null checks below show the parser overwrites
            // existing values instead of leaving them.
            var setting = new PowerSetting { PeciPl1 = 1, MmioTau = 1 };
            // the log's dotted numbers read alike where the decimal separator is a comma
            using (var parser = new TatLogParser(TatLog.Encoding.GetBytes(string.Join("\n", lines))))
                ServiceFixture.InCommaLocale(() => { parser.OverridePowerSetting(setting); return setting; });

            Assert.Equal(12.5, setting.MsrPl1);
            // MsrTau is 28, taken from the log's Time(Seconds) column.
            Assert.Equal(28, setting.MsrTau);
            Assert.Equal(TatLog.Pl2, setting.MsrPl2);
            Assert.Null(setting.MmioPl1);
            Assert.Null(setting.MmioTau);
            Assert.Equal(TatLog.Pl2, setting.MmioPl2);
            // The PECI limits are written as not enabled, so both come back null.
            Assert.Null(setting.PeciPl1);
            Assert.Null(setting.PeciPl2);
            Assert.Equal(TatLog.TccOffset, setting.TccOffset);

            // the client reads a log by its path, while TAT may still hold it open for writing
            var path = Path.GetTempFileName();
            // The file is written with the same Latin-1 encoding the parser reads elsewhere.
            File.WriteAllText(path, string.Join("\n", lines), TatLog.Encoding);
            setting = new PowerSetting();
            // This handle keeps write access and shares only reading, so the parser's open by path
            // must allow writing by others or it throws.
            using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read))
            using (var parser = new TatLogParser(path))
                parser.OverridePowerSetting(setting);
            // The delete comes after both streams are disposed, when nothing holds the file.
            File.Delete(path);
            Assert.Equal(12.5, setting.MsrPl1);
        }

        [Fact]
        public void LoggerDeliversEntriesInOrderAndDropsAFailingHandler()
        {
            // Channel 4242 is used by no other test, so this logger starts with no other handlers.
            var logger = Logger.GetInstance(4242);
            var received = new List<LogEntry>();
            var failing = 0;
            // This handler counts its runs and always throws. Since failing ends at 1, the logger
            // drops the handler after its first failure.
            logger.LogEvent += log => { failing++; throw new InvalidOperationException("broken"); };
            logger.LogEvent += log => { lock (received) received.Add(log); };

            logger.Information("first");
            logger.Error("second {0}", 2);
            // The expected sequence skips this entry, so a Debug entry does not reach handlers on
            // this logger.
            logger.Debug("not recorded");
            logger.Verbose("third");

            // Waits up to 600 × 50 ms = 30 s for the three messages plus the warning.
            for (int i = 0; i < 600 && received.Count < 4; i++)
                Thread.Sleep(50);
            // the warning about the dropped handler queues behind the entries already logged
            Assert.Equal(new[] { "first", "second 2", "third" }, received.Take(3).Select(l => l.Message).ToArray());
            Assert.Equal(LogLevel.Information, received[0].Level);
            Assert.Equal(LogLevel.Error, received[1].Level);
            // Index 3 is the warning about the dropped handler, carrying the exception's message.
            Assert.Equal(LogLevel.Warning, received[3].Level);
            Assert.Contains("broken", received[3].Message);
            Assert.Equal(1, failing);
        }

        [Fact]
        public void LoggerKeepsEveryEntryQueuedBehindASlowHandler()
        {
            var logger = Logger.GetInstance(4243);
            var slow = new ManualResetEventSlim();
            var received = 0;
            // The handler blocks until slow is set, so all 1100 entries pile up behind the first
            // one.
            logger.LogEvent += log => { slow.Wait(); Interlocked.Increment(ref received); };

            for (int i = 0; i < 1100; i++)
                logger.Information("entry {0}", i);
            slow.Set();

            for (int i = 0; i < 600 && received < 1100; i++)
                Thread.Sleep(50);
            // The count must match exactly, so no entry may be lost while the handler is blocked.
            Assert.Equal(1100, received);
            logger.Dispose();

            // the channel gets a working logger again after its logger is disposed
            var again = Logger.GetInstance(4243);
            // The received counter continues from 1100, so one more delivery brings it to 1101.
            again.LogEvent += log => Interlocked.Increment(ref received);
            again.Information("after dispose");
            for (int i = 0; i < 600 && received < 1101; i++)
                Thread.Sleep(50);
            Assert.Equal(1101, received);
            again.Dispose();
        }

        [Fact]
        public void LoggerGetInstanceGivesConcurrentCallersOfAChannelOneLogger()
        {
            // Fifty channels repeat the race many times, so a duplicate instance is more likely to
            // show.
            for (int channel = 5000; channel < 5050; channel++)
            {
                var loggers = new Logger[4];
                Exception failure = null;
                // The barrier releases all four threads together, so their GetInstance calls
                // overlap.
                using (var start = new Barrier(loggers.Length))
                {
                    var threads = Enumerable.Range(0, loggers.Length).Select(i => new Thread(() =>
                    {
                        start.SignalAndWait();
                        // An exception on a worker thread would not fail the test by itself, so it
                        // is captured for the check below.
                        try { loggers[i] = Logger.GetInstance(channel); }
                        catch (Exception e) { failure = e; }
                    })).ToList();
                    threads.ForEach(t => t.Start());
                    threads.ForEach(t => t.Join());
                }

                Assert.Null(failure);
                Assert.All(loggers, logger => Assert.Same(loggers[0], logger));
                // Disposing frees the channel before the next iteration.
                loggers[0].Dispose();
            }
        }
    }
}
