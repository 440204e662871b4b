using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

// The tests point XDG folders and the API setting at temporary places, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidLauncher.Tests;

/// <summary>Points an environment variable at a new temporary folder until disposed.</summary>
internal sealed class TempHome : IDisposable
{
    private readonly string _variable;
    private readonly string? _saved;

    public string Root { get; } = Directory.CreateTempSubdirectory("garnonor-test-").FullName;

    public TempHome(string variable)
    {
        _variable = variable;
        _saved = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, Root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(_variable, _saved);
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// A stand-in from stubs/ run with python3 in this process's environment; its printed lines are kept
/// in Lines.
/// </summary>
internal sealed class Stub : IDisposable
{
    private readonly Process _process;

    public BlockingCollection<string> Lines { get; } = [];

    public Stub(string script)
    {
        var info = new ProcessStartInfo("python3", Path.Combine(StubsFolder, script)) { RedirectStandardOutput = true };
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) Lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    public static string StubsFolder
    {
        get
        {
            var folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder)!;
            return Path.Combine(folder, "stubs");
        }
    }

    public string Next()
    {
        Assert.True(Lines.TryTake(out var line, TimeSpan.FromSeconds(10)), "the stand-in printed nothing");
        return line!;
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }

    /// <summary>Waits up to ten seconds for a condition that another thread or process makes true.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Thread.Sleep(50);
        }
    }
}
