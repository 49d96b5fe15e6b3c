using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;

/// <summary>
/// The start: loads the mod from its file through the loader, opens a match in the arena and runs
/// the tokens given as arguments, else one per line of standard input.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        StandIn.Reset();
        MelonHost host = MelonHost.LoadFile(Path.Combine(AppContext.BaseDirectory, "ChaosMod.dll"));
        host.LoadScene("Arena", Arena.Build);
        host.Frame();
        Report("start");
        foreach (string token in args.Length > 0 ? args : Lines())
        {
            if (token.Trim().Length == 0) continue;
            if (Arena.Apply(host, token.Trim())) Report(token.Trim());
            else Console.WriteLine("Unknown token '" + token + "': use a KeyCode name, seconds, click:X,Y, drag:X1,Y1,X2,Y2 or scene:NAME.");
        }
    }

    static IEnumerable<string> Lines()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
            foreach (string token in line.Split(' ')) yield return token;
    }

    static void Report(string token)
    {
        Console.WriteLine("== " + token + " (t = " + Time.unscaledTime.ToString("0.00") + " s)");
        foreach (string label in Arena.Drawn()) Console.WriteLine("  " + label);
        Console.WriteLine("  " + Arena.State());
    }
}
