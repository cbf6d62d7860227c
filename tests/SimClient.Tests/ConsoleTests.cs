/*
 * Runs the console program's entry point in-process and checks its exit code and printed text,
 * once for the help screen and once for a single fix from the demo source.
 */
using System.Reflection;

namespace SimClient.Tests;

[Collection("udp")]
public class ConsoleTests
{
    private static (int Code, string Out) Run(params string[] args)
    {
        // Main is found by reflection as a non-public static method on Program, then invoked with
        // the argument array wrapped as its one parameter.
        var main = Assembly.Load("SimClientConsole").GetType("Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Console.Out is swapped for a StringWriter to capture the output, and restored in finally
        // so that a throwing Main does not leave later tests writing into it.
        var saved = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return ((int)main.Invoke(null, new object[] { args })!, sw.ToString()); }
        finally { Console.SetOut(saved); }
    }

    [Fact]
    public void HelpPrintsTheOptions()
    {
        var (code, text) = Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("--source <what>", text);
    }

    [Fact]
    public void OnceWithTheDemoPrintsOneFixAndExits()
    {
        var (code, text) = Run("--source", "demo", "--once");
        Assert.Equal(0, code);
        Assert.Contains("source     Demo", text);
        Assert.Contains("2500 ft", text);
        Assert.Contains("110 kt", text);
        Assert.Contains("stopped.", text);
    }
}
