using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Example
{
    // The start: the stand-in game with the plug-in loaded, one typed action a line, until quit.
    public static class Program
    {
        public static int Main(string[] args)
        {
            Session session = Session.Start(args, true);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) lines.Add(line);
                lines.Add("quit");
            }) { IsBackground = true }.Start();

            // Frames run in real time while nothing is typed.
            while (!session.Ended)
            {
                if (!lines.TryTake(out string line)) { session.Step(); continue; }
                // A line the game can't do here (no map on a dedicated server) is said, not fatal.
                try { session.Do(line); }
                catch (Exception e) { System.Console.WriteLine("Can't do \"" + line + "\": " + e.Message); }
            }
            return 0;
        }
    }
}
