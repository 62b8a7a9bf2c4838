/*
 * Launches joininbrowser.exe from this program's own base directory, forwards every command-line
 * argument unchanged, and returns without waiting for it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace JoinInLauncher2.Browser;

class Program
{
    static void Main(string[] args)
    {
        var browser = new Process();

        browser.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "joininbrowser.exe");
        if (args.Length > 0)
        {
            foreach (var arg in args)
            {
                // ArgumentList escapes each entry separately, so an argument containing spaces
                // still arrives as one argument.
                browser.StartInfo.ArgumentList.Add(arg);
            }
        }

        browser.Start();
    }
}
