// Stand-in for the Thermal Analysis Tool's command line. It does not wait: it simulates the
// machine under the actions, a second at a time, and writes a log row a simulated second while
// logging, so a Delay of an hour gives an hour of rows at once.
// The simulated machine: 25 C air; the package draws 1 W at idle and, under the TDP workload, the
// lower of the MSR and MMIO PL1 limits, cut back to what holds the processor at 100 C once it gets
// there (the log marks those rows as thermal throttling). Every temperature settles towards the
// air plus its own share of the power, with a lag of its own.
// The Phidget board: channel 1 sits on the skin hotspot, channel 2 in the ambient air, channels 3
// and 4 on the bottom cover and the keyboard deck.
// Usage: TatStub --log="FILE" --participants="A,B" ACTION... where an action is StartLog, StopLog,
// Delay:ms, SetMsrPl1:W, SetMmioPl1:W, ResetMsrPl1, ResetMmioPl1, StartTdpWorkload:allCores or
// StopTdpWorkload.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

internal static class Program
{
    private const double Air = 25;
    private const double IdlePower = 1;
    private const double DefaultPl1 = 15;
    private const double DefaultPl2 = 25;
    private const double MaxCpuTemperature = 100;

    /// <summary>
    /// A temperature that settles at Air + Resistance * power, closing 1/Lag of the gap a second.
    /// </summary>
    private class Node
    {
        internal readonly double Resistance;
        internal readonly double Lag;
        internal double Value;

        internal Node(double resistance, double lag)
        {
            Resistance = resistance;
            Lag = lag;
            Value = Air + resistance * IdlePower;
        }

        internal void Step(double power)
        {
            Value += (Air + Resistance * power - Value) / Lag;
        }
    }

    private static string Format(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static int Main(string[] args)
    {
        string logPath = args.Where(a => a.StartsWith("--log=")).Select(a => a.Substring(6).Trim('"')).FirstOrDefault();
        string[] participants = args.Where(a => a.StartsWith("--participants=")).Select(a => a.Substring(15).Trim('"'))
            .FirstOrDefault()?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
        if (logPath == null)
        {
            Console.Error.WriteLine("--log is missing");
            return 1;
        }

        Node cpu = new Node(4, 5);
        Node skin = new Node(2, 600);
        Node[] sensors = participants.Select((p, i) => new Node(2.5 + 0.5 * i, 300 + 100 * i)).ToArray();
        double msrPl1 = DefaultPl1, mmioPl1 = DefaultPl1, power = IdlePower;
        bool workload = false, throttling = false;
        int time = 0;
        StreamWriter log = null;
        Action writeRow = () =>
        {
            double touch = skin.Value - Air;
            log.WriteLine(string.Join(",", new[] { time, power, msrPl1, mmioPl1, DefaultPl2, DefaultPl2, DefaultPl2, throttling ? 1 : 0, cpu.Value }
                .Concat(sensors.Select(s => s.Value))
                .Concat(new[] { Air + 1, skin.Value, Air, Air + 0.7 * touch, Air + 0.5 * touch })
                .Select(Format)));
        };

        foreach (string action in args.Where(a => !a.StartsWith("--")))
        {
            string[] parts = action.Split(':');
            switch (parts[0])
            {
                case "StartLog":
                    log = new StreamWriter(logPath);
                    log.WriteLine(string.Join(",", new[] { "Time(s)", "Package Power(W)", "MSR PL1(W)", "MMIO PL1(W)", "MSR PL2(W)", "MMIO PL2(W)", "PECI PL2(W)", "Thermal Throttling", "TCPU Temperature(C)" }
                        .Concat(participants.Select(p => p + " Temperature(C)"))
                        .Concat(new[] { "Phidget Ambient(C)" })
                        .Concat(Enumerable.Range(1, 4).Select(c => string.Format("Phidget Channel {0}(C)", c)))));
                    time = 0;
                    writeRow();
                    break;
                case "StopLog":
                    log.Close();
                    log = null;
                    break;
                case "Delay":
                    for (int second = 0; second < int.Parse(parts[1]) / 1000; second++)
                    {
                        power = workload ? Math.Min(msrPl1, mmioPl1) : IdlePower;
                        throttling = cpu.Value >= MaxCpuTemperature && power > (MaxCpuTemperature - Air) / cpu.Resistance;
                        if (throttling)
                            power = (MaxCpuTemperature - Air) / cpu.Resistance;
                        cpu.Step(power);
                        skin.Step(power);
                        foreach (Node sensor in sensors)
                            sensor.Step(power);
                        time++;
                        if (log != null)
                            writeRow();
                    }
                    break;
                case "SetMsrPl1":
                    msrPl1 = double.Parse(parts[1], CultureInfo.InvariantCulture);
                    break;
                case "SetMmioPl1":
                    mmioPl1 = double.Parse(parts[1], CultureInfo.InvariantCulture);
                    break;
                case "ResetMsrPl1":
                    msrPl1 = DefaultPl1;
                    break;
                case "ResetMmioPl1":
                    mmioPl1 = DefaultPl1;
                    break;
                case "StartTdpWorkload":
                    workload = true;
                    break;
                case "StopTdpWorkload":
                    workload = false;
                    break;
                default:
                    Console.Error.WriteLine("Unknown action " + action);
                    return 1;
            }
        }
        log?.Close();
        return 0;
    }
}
