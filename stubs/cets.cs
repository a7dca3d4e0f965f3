using System;
using System.IO;
using System.Reflection;

/**
 * Stand-in for the program that CetsBoot boots. stubs/start compiles it with mcs into
 * stubs/site/app/cets_bin45/cets.exe. When started it appends a line with its own path and its
 * arguments to cets-started.txt in the temp folder (/tmp/cets-started.txt), then exits.
 */
public class Cets
{
    private static void Main(string[] args)
    {
        string line = Assembly.GetExecutingAssembly().Location + " " + string.Join(" ", args);
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "cets-started.txt"), line + Environment.NewLine);
    }
}
