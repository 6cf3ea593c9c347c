// Stand-in for rv8-gui.exe, the rv8 desktop program that the launcher installs and starts.
// It is not rebuilt here: it says that it started and in which folder, then exits.
using System;

static class Program {
    static int Main() {
        Console.WriteLine("rv8-gui started in " + Environment.CurrentDirectory);
        return 0;
    }
}
