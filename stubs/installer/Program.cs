// Stand-in for the PeltaFen Windows installer, for local testing only: it installs nothing.
// It records the arguments it was started with as one line (joined by spaces), appended to the
// file named by the environment variable PELTAFEN_INSTALLER_LOG, or written to standard output
// when that is unset, and exits.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string line = string.Join(" ", args);
        string log = Environment.GetEnvironmentVariable("PELTAFEN_INSTALLER_LOG");
        if (string.IsNullOrEmpty(log)) Console.WriteLine(line);
        else File.AppendAllText(log, line + Environment.NewLine);
        return 0;
    }
}
