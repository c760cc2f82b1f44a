// Stand-in for the DPTF command tool that DptfWrapper runs: it plays the driver. Its participants
// are IETM (the framework), TCPU (the processor) and the sensors SEN1 to SEN3; the passive policy
// setting written last is kept in dptf-setting.txt beside the program.
// Usage: DptfStub participants | get | set (the setting on standard input)
using System;
using System.IO;

internal static class Program
{
    private const string DefaultSetting = "MinPl1=4.5\nMaxPl1=15\n";

    private static int Main(string[] args)
    {
        string settingPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dptf-setting.txt");
        switch (args.Length == 1 ? args[0] : "")
        {
            case "participants":
                Console.Write("IETM\nTCPU\nSEN1\nSEN2\nSEN3\n");
                return 0;
            case "get":
                Console.Write(File.Exists(settingPath) ? File.ReadAllText(settingPath) : DefaultSetting);
                return 0;
            case "set":
                File.WriteAllText(settingPath, Console.In.ReadToEnd());
                return 0;
            default:
                Console.Error.WriteLine("Usage: DptfStub participants | get | set");
                return 1;
        }
    }
}
