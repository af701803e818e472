// Runs the example's scene for one test: typed commands go through the host as a user's would,
// and the engine's console output is kept for the test to read.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class CampusTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new StringWriter();
    protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "campus-test-" + Guid.NewGuid().ToString("N"));
    private Host host;

    protected Host Host => host ??= new Host(DataPath);

    protected CampusTest()
    {
        Console.SetOut(output);
        Time.timeScale = 1;
    }

    protected string Output => output.ToString();

    protected void Run(params string[] lines)
    {
        foreach (string line in lines) Host.Execute(line);
    }

    // Runs the frame loop until the condition holds, for at most ten seconds of real time.
    protected void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out; output:\n" + Output);
            Host.Wait(0.05f * Time.timeScale);
        }
    }

    // The scene's object of that name, as the typed commands find it; the scene starts first.
    protected GameObject Find(string name)
    {
        _ = Host;
        return global::Host.Find(name);
    }

    protected string Text(string name) => Find(name).GetComponent<TMP_Text>().text;

    protected void SignIn(string username, string password)
    {
        int from = Output.Length;
        Run($"page LoginWebView {{\"username\":\"{username}\",\"password\":\"{password}\"}}");
        Until(() => Output.IndexOf("User WebToken received", from) >= 0);
    }

    // Sets a serialized field as a changed inspector value would.
    protected static void SetField(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    public void Dispose()
    {
        host?.Dispose();
        Console.SetOut(console);
        if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
    }
}
