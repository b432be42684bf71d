// The loader's and the game's part, and no more: BepInEx's config folder is DIR, the plug-in is
// created and loaded as BepInEx would, then the stand-in game shows the character menu, the
// player clicks the Blood tab, and what the window shows is printed.
using System;
using System.IO;
using BepInEx;
using StandInGame;
using UniversalCooldownUI;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- DIR");
    Console.WriteLine("  DIR/UniversalCooldownUI.cfg  the plug-in's settings");
    Console.WriteLine("  DIR/universalcooldown_buffs.txt  the data file the server mod writes");
    Console.WriteLine("  DIR/server.txt  what the server mod answers to \".ucui d\" over chat");
    return 2;
}
Paths.ConfigPath = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Paths.ConfigPath);

new Plugin().Load();

var game = new Game(76561198000000001UL);
string serverText = Path.Combine(Paths.ConfigPath, "server.txt");
if (File.Exists(serverText))
{
    game.ServerReply = File.ReadAllText(serverText);
}
game.ShowMenu(0);
game.RunSeconds(1f);

// The Blood button, if the plug-in added one, is the fifth slot of the tab strip.
if (game.SlotCount < 5)
{
    Console.WriteLine("The tab strip has " + game.SlotCount + " buttons: no Blood tab.");
    return 0;
}
game.Click(game.SlotCenter(4));
game.RunSeconds(3f);
Console.WriteLine();
Console.WriteLine("Shown window: " + game.ShownWindow().name);
foreach (string line in game.ShownLines())
{
    Console.WriteLine("  " + line);
}
Console.WriteLine();

game.Click(game.SlotCenter(0));
game.RunSeconds(0.5f);
Console.WriteLine("Current tab: " + game.Menu.CurrentTab + ", Blood window shown: "
    + (game.ShownWindow().name == "BloodTab" ? "yes" : "no"));
return 0;
