// Stand-in for Asgard3.exe, the program that the updater downloads and then
// launches: it only says that it started, and in which folder.
using System;

class Asgard3 {
    static void Main() {
        Console.WriteLine("Asgard3 stand-in started in {0}", Environment.CurrentDirectory);
    }
}
