// Stand-in for upgrade.exe, the host updater program that is not in this repo. It only appends
// the arguments it was started with as one line to upgrade.log in its working folder.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText("upgrade.log", string.Join(" ", args) + Environment.NewLine);
    }
}
