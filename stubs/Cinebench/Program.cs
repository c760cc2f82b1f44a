// Stand-in for Cinebench's command line ("CINEBENCH Windows 64 Bit.exe -cb_cpux"): it renders a
// Mandelbrot image on every core for a fixed time and prints the multi-core score as Cinebench
// does: "Rendering (Multiple CPU): 512.34 pts", the score being thousands of pixels a second.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal static class Program
{
    private const int Size = 256;

    private static int Escape(double cr, double ci)
    {
        double zr = 0, zi = 0;
        int n = 0;
        for (; n < 255 && zr * zr + zi * zi < 4; n++)
        {
            double next = zr * zr - zi * zi + cr;
            zi = 2 * zr * zi + ci;
            zr = next;
        }
        return n;
    }

    private static int Main(string[] args)
    {
        if (!args.Contains("-cb_cpux"))
        {
            Console.Error.WriteLine("Only the multi-core CPU test, -cb_cpux, is supported");
            return 1;
        }
        long pixels = 0;
        Stopwatch watch = Stopwatch.StartNew();
        Parallel.For(0, Environment.ProcessorCount, core =>
        {
            long rendered = 0;
            for (int y = 0; watch.ElapsedMilliseconds < 300; y = (y + 1) % Size, rendered += Size)
            {
                for (int x = 0; x < Size; x++)
                    Escape(3.0 * x / Size - 2, 3.0 * y / Size - 1.5);
            }
            Interlocked.Add(ref pixels, rendered);
        });
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Rendering (Multiple CPU): {0:0.00} pts", pixels / watch.Elapsed.TotalSeconds / 1000));
        return 0;
    }
}
