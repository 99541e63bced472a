// Plain stand-in for DPInst_x86.exe, DPInst_x64.exe (the instrument's driver installer) and
// Windows' regsvr32.exe: prints its own file name and arguments, appends them to stub.log, exits 0.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string line = Path.GetFileName(typeof(Program).Assembly.Location) + " " + string.Join(" ", args);
        Console.WriteLine(line);
        // Only logs; installs and registers nothing.
        File.AppendAllText("stub.log", line + "\n");
    }
}
