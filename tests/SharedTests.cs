/*
 * Checks the shared helpers on their own, without server or tools: reading TAT logs from bytes,
 * recognising supported processors, routing log entries by channel, comparing doubles with a
 * precision and comparing DPTF settings by value.
 */
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    public class SharedTests
    {
        [Fact]
        public void TatLogParserReadsColumnsAndPowerLimits()
        {
            byte[] log = Encoding.UTF8.GetBytes("Time(s),Package Power(W),MSR PL1(W),MMIO PL1(W),Phidget Channel 1(C)\r\n0,1,8,7.5,30\r\n1,7.5,8,7.5,30.5\r\n");
            using (TatLogParser parser = new TatLogParser(log))
            {
                // GetNumeric gives a whole column in row order.
                Assert.Equal(new[] { 1, 7.5 }, parser.GetNumeric(TatLogParserExt.HeaderPower));
                // GetOneNumeric gives one value, 30, from a column holding 30 and 30.5.
                Assert.Equal(30, parser.GetOneNumeric(TatLogParserExt.HeaderPhidgetChannel(1)));
                // No Phidget board: its ambient column is missing
                Assert.Throws<KeyNotFoundException>(() => parser.GetOneNumeric(TatLogParserExt.HeaderPhidgetAmbient));

                // Limits the log does not record stay as they were
                PowerSetting setting = new PowerSetting { MsrPl2 = 25 };
                // Only MSR and MMIO PL1 have columns here, so they become 8 and 7.5 while the rest
                // keep 25 or null.
                parser.OverridePowerSetting(setting);
                Assert.Equal(new double?[] { 8, 7.5, 25, null, null }, new[] { setting.MsrPl1, setting.MmioPl1, setting.MsrPl2, setting.MmioPl2, setting.PeciPl2 });
            }
            // The constructor itself rejects a header it does not recognise, before any column is
            // read.
            Assert.Throws<InvalidDataException>(() => new TatLogParser(Encoding.UTF8.GetBytes("Date,Power\r\n1,2\r\n")));
        }

        [Fact]
        public void PlatformCheckDecodesTheCpuSignature()
        {
            Platform[] supported = { Platform.KabyLake, Platform.IceLake };
            // Model 0x8E and, with the extended model, 0x7E
            Assert.True(Utilities.IsSupportedPlatform("BFEBFBFF000806EC", supported));
            Assert.True(Utilities.IsSupportedPlatform("BFEBFBFF000706E5", supported));
            Assert.False(Utilities.IsSupportedPlatform("BFEBFBFF000806C1", supported));
            // Model 0x8E of family 0xF, and an id too short to hold a signature, are unknown
            Assert.False(Utilities.IsSupportedPlatform("BFEBFBFF00080FEC", supported));
            Assert.Equal(Platform.Unknown, Utilities.DecodeCpuId("806EC"));
            Assert.Equal("Kaby Lake", Utilities.DisplayName(Utilities.DecodeCpuId("BFEBFBFF000806EC")));
        }

        [Fact]
        public void LoggerHandsEachEntryToItsChannelsSubscribers()
        {
            List<LogEntry> entries = new List<LogEntry>();
            // Instances are keyed by the integer, and a string hashes the same within one process,
            // so both calls reach the same logger.
            Logger.GetInstance("SharedTests".GetHashCode()).LogEvent += entries.Add;
            Logger.GetInstance("SharedTests".GetHashCode()).Warning("Ambient is not stable");
            // Another key's error must not reach this list.
            Logger.GetInstance("Other".GetHashCode()).Error("Not for this channel");
            LogEntry entry = Assert.Single(entries);
            Assert.Equal(LogLevel.Warning, entry.Level);
            Assert.Equal("Ambient is not stable", entry.Message);
        }

        [Fact]
        public void FloatsCompareWithinThePrecisionAndNullEqualsNothing()
        {
            // At precision 10000 a gap of 0.00001 counts as equal and 0.0002 does not.
            Assert.True(BasicFunc.IsFloatEqual(7.5, 7.50001, 10000));
            Assert.False(BasicFunc.IsFloatEqual(7.5, 7.5002, 10000));
            // Null is not taken as zero.
            Assert.False(BasicFunc.IsFloatEqual(0, null, 10000));
            // Without a precision argument equal values still compare equal.
            Assert.True(BasicFunc.IsFloatEqual(0, 0));
        }

        [Fact]
        public void DptfSettingsCompareByValue()
        {
            DptfSetting a = new DptfSetting { MinPl1 = 7.5, MaxPl1 = 8.5, PsvtSettings = { new DptfPsvtSetting { Source = "TCPU", Destination = "SEN1", PassiveTemp = 43.75 } } };
            DptfSetting b = new DptfSetting { MinPl1 = 7.5, MaxPl1 = 8.5, PsvtSettings = { new DptfPsvtSetting { Source = "TCPU", Destination = "SEN1", PassiveTemp = 43.75 } } };
            Assert.True(a == b);
            // Changing a field inside a PSVT entry breaks equality, so the comparison reaches into
            // the list items.
            b.PsvtSettings[0].PassiveTemp = 44;
            Assert.True(a != b);
            // != against null is true rather than an exception.
            Assert.True(a != null);
        }
    }
}
