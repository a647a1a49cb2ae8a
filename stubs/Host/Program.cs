// The stand-in game program: starts the world with the mod loaded and plays the commands of the
// script file given as argument, or of standard input.
using System.IO;
using System.Reflection;
using StandIns;

public static class Program
{
    public static int Main(string[] args)
    {
        using var driver = new GameDriver(System.Environment.CurrentDirectory, System.Console.Out);
        driver.Start(Assembly.Load("MagicStorageValheim"));
        using TextReader script = args.Length > 0 ? File.OpenText(args[0]) : System.Console.In;
        driver.RunScript(script);
        return 0;
    }
}
