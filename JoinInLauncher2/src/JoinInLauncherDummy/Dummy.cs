using System;
using System.Diagnostics;
using System.IO;

namespace JoinInLauncherDummy
{
    internal class Dummy
    {
        private static void Main(string[] args)
        {
            // BaseDirectory ends with a separator, so plain concatenation forms the path.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Application\\JoinInLauncher.exe";
            if (!new FileInfo(path).Exists)
            {
                return;
            }

            var argument = "";
            // Arguments are joined with single spaces, leaving one trailing space; one holding a
            // space is quoted so that it arrives whole.
            foreach (string item in args)
            {
                argument += (item.Contains(" ") ? "\"" + item + "\"" : item) + " ";
            }
            Process.Start(path, argument);
        }
    }
}
