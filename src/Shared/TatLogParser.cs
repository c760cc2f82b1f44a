using Intel.Cysafen.Dppa.Contract;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Intel.Cysafen.Dppa.Shared
{
    /// <summary>
    /// Reads a TAT CSV log: a header line that begins with the time column, then one row of
    /// numbers a sample.
    /// </summary>
    internal class TatLogParser : IDisposable
    {
        private Dictionary<string, int> _columns = new Dictionary<string, int>();
        private List<double[]> _rows;

        internal TatLogParser(byte[] bytes)
        {
            string[] lines = Encoding.UTF8.GetString(bytes).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !lines[0].StartsWith(TatLogParserExt.HeaderTime + ","))
                throw new InvalidDataException("The file is not a TAT log");
            string[] headers = lines[0].Split(',');
            for (int i = 0; i < headers.Length; i++)
                _columns[headers[i]] = i;
            _rows = lines.Skip(1)
                .Select(line => line.Split(',').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray())
                .ToList();
        }

        /// <summary>
        /// Every sample of the column. A column the log does not have throws
        /// KeyNotFoundException.
        /// </summary>
        internal double[] GetNumeric(string header)
        {
            int column = _columns[header];
            return _rows.Select(row => row[column]).ToArray();
        }

        /// <summary>
        /// The column's value in the first sample. A column the log does not have throws
        /// KeyNotFoundException.
        /// </summary>
        internal double GetOneNumeric(string header)
        {
            return _rows[0][_columns[header]];
        }

        /// <summary>
        /// Sets each power limit that the log records to its value in the first sample.
        /// </summary>
        internal void OverridePowerSetting(PowerSetting setting)
        {
            setting.MsrPl1 = GetOptional(TatLogParserExt.HeaderMsrPl1) ?? setting.MsrPl1;
            setting.MmioPl1 = GetOptional(TatLogParserExt.HeaderMmioPl1) ?? setting.MmioPl1;
            setting.MsrPl2 = GetOptional(TatLogParserExt.HeaderMsrPl2) ?? setting.MsrPl2;
            setting.MmioPl2 = GetOptional(TatLogParserExt.HeaderMmioPl2) ?? setting.MmioPl2;
            setting.PeciPl2 = GetOptional(TatLogParserExt.HeaderPeciPl2) ?? setting.PeciPl2;
        }

        private double? GetOptional(string header)
        {
            return _columns.ContainsKey(header) ? GetOneNumeric(header) : (double?)null;
        }

        public void Dispose()
        {
            _rows.Clear();
            _columns.Clear();
        }
    }

    /// <summary>
    /// The column names of a TAT log.
    /// </summary>
    internal static class TatLogParserExt
    {
        internal const string HeaderTime = "Time(s)";
        internal const string HeaderPower = "Package Power(W)";
        internal const string HeaderMsrPl1 = "MSR PL1(W)";
        internal const string HeaderMmioPl1 = "MMIO PL1(W)";
        internal const string HeaderMsrPl2 = "MSR PL2(W)";
        internal const string HeaderMmioPl2 = "MMIO PL2(W)";
        internal const string HeaderPeciPl2 = "PECI PL2(W)";
        internal const string HeaderThermalThrottling = "Thermal Throttling";
        internal const string HeaderPhidgetAmbient = "Phidget Ambient(C)";

        /// <summary>
        /// A thermocouple channel of the Phidget board, 1 to 4.
        /// </summary>
        internal static string HeaderPhidgetChannel(int channel)
        {
            return string.Format("Phidget Channel {0}(C)", channel);
        }

        internal static string HeaderParticipant(string participant)
        {
            return string.Format("{0} Temperature(C)", participant);
        }
    }
}
