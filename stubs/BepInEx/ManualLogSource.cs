// Stand-in for BepInEx's log source: each line goes to the console, to LogOutput.log and to a list tests can read.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    private static readonly object writeLock = new object();
    private static bool logFileStarted;

    // Every line written by any source, in order.
    public static readonly List<string> Lines = new List<string>();

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data)
    {
        Write("Info", data);
    }

    public void LogWarning(object data)
    {
        Write("Warning", data);
    }

    public void LogError(object data)
    {
        Write("Error", data);
    }

    private void Write(string level, object data)
    {
        string line = $"[{level,-7}:{SourceName}] {data}";
        lock (writeLock)
        {
            Lines.Add(line);
            Console.WriteLine(line);
            Directory.CreateDirectory(Chainloader.RootFolder);
            // The first line of a run starts the file afresh; later lines are appended.
            string logFile = Path.Combine(Chainloader.RootFolder, "LogOutput.log");
            if (logFileStarted) File.AppendAllText(logFile, line + Environment.NewLine);
            else File.WriteAllText(logFile, line + Environment.NewLine);
            logFileStarted = true;
        }
    }
}
