using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class ModulesTests
{
    static void Dump(string s) => System.IO.File.AppendAllText("/tmp/mt/out.txt", s + "\n-----\n");

    // The player's BBS with the module installed by its recipe and on the main menu under the key, a caller logged in
    static BBS.Module Call(string recipe, char key)
    {
        var bbs = BBSTests.CallLocal();
        Recipe.Recipes[Guid.Parse(recipe)].Build(Harness.Computer);
        var module = bbs.GetModule(Guid.Parse(recipe));
        bbs.GetPage("Main Menu").SetOption(module, key);
        Harness.Type("Sysop\n");
        Harness.Type("secret\n");
        Assert.True(Harness.WaitScreen("Main Menu ["), Harness.Screen());
        return module;
    }

    [Fact]
    public void Explore()
    {
        var mail = Call("cc163290-c25a-470b-9de2-50bf41749261", 'M');
        Dump(Harness.Screen());
        Harness.Type("m");
        Harness.WaitScreen("E-Mail", null, 5);
        Dump(Harness.Screen());
        Harness.Type("w");
        Harness.Tick(50);
        Dump(Harness.Screen());
    }
}
