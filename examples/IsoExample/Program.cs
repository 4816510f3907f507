// Example: does the CAD host's part for the iso engine: makes the host stand-in current, runs the
// start (IsoEngine) on the command line's files and prints the files written.
// Usage: IsoExample <config.xml> <output folder> <model.xml>... [-b x,y,z]... [-s x,y,z]
//   -b x,y,z  a break point the user picked in the host (the model XML form holds none)
//   -s x,y,z  the start point the user picked in the host: its drawing comes first
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: IsoExample <config.xml> <output folder> <model.xml>... [-b x,y,z]... [-s x,y,z]");
            return 2;
        }

        HostApplicationServices.Current = new HostApplicationServices();

        List<string> models = new List<string>();
        List<Point3d> breakPoints = new List<Point3d>(), startPoints = new List<Point3d>();
        for (int i = 2; i < args.Length; i++)
        {
            if ((args[i] == "-b" || args[i] == "-s") && i + 1 < args.Length)
            {
                double[] xyz = args[i + 1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                (args[i] == "-b" ? breakPoints : startPoints).Add(new Point3d(xyz));
                i++;
            }
            else models.Add(args[i]);
        }

        IList<string> files = IsoEngine.Run(args[0], null, models, args[1], breakPoints, startPoints);
        foreach (string file in files) Console.WriteLine(file);
        return 0;
    }
}
