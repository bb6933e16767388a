// Stand-in for the bundled Java runtime's javaw.exe: prints the folder it was started in, then each
// argument it got, one a line, and exits 0.
using System;

static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine(Environment.CurrentDirectory);
        foreach (string a in args)
        {
            Console.WriteLine(a);
        }
        return 0;
    }
}
