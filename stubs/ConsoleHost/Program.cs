// Stands in for Android starting the app's MainActivity: it creates App in the host as MainActivity does,
// then reads commands from standard input and prints the screen after each.
using System;

namespace ConsoleHost
{
    public partial class Host
    {
        public static Host Start() => Start(() => new GalvoBex.App());
    }

    static class Program
    {
        static void Main()
        {
            var host = Host.Start();
            Console.Write(host.Run("show"));
            for (string line; !host.Ended && (line = Console.ReadLine()) != null;)
            {
                Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
            }
            Environment.Exit(0);
        }
    }
}
