// Stand-in for MelonLoader running BONELAB: loads the mod named by the assembly's MelonInfo, updates it each turn,
// and shows BoneMenu in the console. Usage: a world file for the LabFusion stand-in, then numbers, y/n, back, world FILE, quit.
using System.Reflection;
using BoneLib.BoneMenu;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

// The world file in args[0] is required and is loaded before the mod starts, so initialization
// already sees that world.
FusionWorld.Load(args[0]);
var info = Assembly.Load("FusionFriends").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();
mod.OnUpdate();
Page.Root = new Page(null, "BoneMenu", Color.white);
Menu.OpenPage(Page.Root);
while (true)
{
    mod.OnUpdate();
    var page = Menu.CurrentPage;
    if (Menu.Dialog is { } dialog) Console.WriteLine($"\n[{dialog.Title}] {dialog.Message}\ny/n");
    else Console.WriteLine($"\n== {page.Name} ==\n" + string.Join("\n", page.Elements.Select((x, i) => $"{i + 1}. {x.ElementName}")));
    Console.Write("> ");
    var line = Console.ReadLine()?.Trim();
    // Piped input is echoed so a transcript shows each answer next to its prompt.
    if (Console.IsInputRedirected) Console.WriteLine(line);
    // End of input gives null and leaves the loop, so the mod is still deinitialized.
    if (line is null or "quit") break;
    if (line.StartsWith("world ")) FusionWorld.Load(line[6..]);
    else if (Menu.Dialog != null) { if (line is "y" or "n") Menu.Answer(line == "y"); }
    else if (line == "back" && page.Parent != null) Menu.OpenPage(page.Parent);
    else if (int.TryParse(line, out var n) && n > 0 && n <= page.Elements.Count) page.Elements[n - 1].Press();
}
mod.OnDeinitializeMelon();
