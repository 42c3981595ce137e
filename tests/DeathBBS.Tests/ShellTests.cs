using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class ShellTests
{
    readonly ITestOutputHelper _out;
    public ShellTests(ITestOutputHelper o) { _out = o; }
    [Fact]
    public void Timing()
    {
        var sw = Stopwatch.StartNew();
        Harness.Tick();
        _out.WriteLine($"init {sw.ElapsedMilliseconds}"); sw.Restart();
        Harness.NewGame();
        _out.WriteLine($"new {sw.ElapsedMilliseconds}"); sw.Restart();
        Harness.NewGame();
        _out.WriteLine($"new2 {sw.ElapsedMilliseconds}"); sw.Restart();
        Harness.ComputerView();
        Assert.True(Harness.WaitScreen("a"), Harness.Screen());
        _out.WriteLine($"screen {sw.ElapsedMilliseconds}"); sw.Restart();
        _out.WriteLine(Harness.Screen());
        Assert.True(false);
    }
}
