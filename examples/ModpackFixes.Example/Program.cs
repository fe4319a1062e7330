// The loader's part, as the game's BepInEx install does it: the stand-in chainloader loads every
// plugin in BepInEx/plugins beside this program and writes their config files to BepInEx/config.
using System;
using System.IO;
using BepInEx.Bootstrap;

string bepInEx = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Chainloader.Start(Path.Combine(bepInEx, "plugins"), Path.Combine(bepInEx, "config"));
Console.WriteLine("Config: " + Path.Combine(bepInEx, "config", "dev.evdefen.modpackfixes.cfg"));
