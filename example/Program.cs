using System;

// Usage: example <exe> <ini>. Chooses the ini file that the player will read, then prepares it.
string ini = SetupIni.EffectiveIni(args[0], args[1],
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
Console.WriteLine(ini);
Console.WriteLine(SetupIni.PrepareWinampStartup(args[0], ini));
