// Stand-in for 3DMark11's command line (3DMark11Cmd.exe --definition=FILE --loop=N --export=FILE):
// each loop runs every test that the definition lists as a short real CPU workload (multiplying
// matrices) and the export holds a result a loop: each test's score, matrix products a second,
// and the loop's TotalScore, their sum.
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

internal static class Program
{
    private const int Size = 48;

    private static string Option(string[] args, string name)
    {
        return args.Where(a => a.StartsWith(name + "=")).Select(a => a.Substring(name.Length + 1).Trim('"')).FirstOrDefault();
    }

    /// <summary>
    /// Matrix products a second over a tenth of a second.
    /// </summary>
    private static double RunTest()
    {
        double[,] a = new double[Size, Size], product = new double[Size, Size];
        int products = 0;
        Stopwatch watch = Stopwatch.StartNew();
        for (; watch.ElapsedMilliseconds < 100; products++)
        {
            for (int i = 0; i < Size; i++)
                for (int j = 0; j < Size; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < Size; k++)
                        sum += a[i, k] * a[k, j];
                    product[i, j] = sum;
                }
        }
        return Math.Round(products / watch.Elapsed.TotalSeconds);
    }

    private static int Main(string[] args)
    {
        string definition = Option(args, "--definition");
        string export = Option(args, "--export");
        int loop;
        if (definition == null || export == null || !int.TryParse(Option(args, "--loop"), out loop))
        {
            Console.Error.WriteLine("Usage: --definition=FILE --loop=N --export=FILE");
            return 1;
        }
        string[] tests = XDocument.Load(definition).Root.Element("tests").Elements().Select(t => t.Name.LocalName).ToArray();
        XElement results = new XElement("results");
        for (int i = 0; i < loop; i++)
        {
            XElement[] scores = tests.Select(t => new XElement("test", new XAttribute("name", t), new XAttribute("score", RunTest()))).ToArray();
            results.Add(new XElement("result", scores, new XElement("TotalScore", scores.Sum(s => (double)s.Attribute("score")))));
        }
        new XDocument(results).Save(export);
        return 0;
    }
}
