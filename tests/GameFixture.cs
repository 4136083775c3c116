using System;
using System.IO;
using Example;
using HarmonyLib;

namespace PeldeBex.Rista.Tests
{
    // Starts the stand-in game as the example does, in a folder of its own, and drops it after the test.
    public abstract class GameFixture : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "rista-test-" + Guid.NewGuid().ToString("N"));
        protected Session Game;
        // What the game printed: the log, the console and the messages.
        protected readonly StringWriter Out = new StringWriter();
        private readonly TextWriter _stdout = System.Console.Out;

        protected Session Start(params string[] args)
        {
            var all = new string[args.Length + 2];
            all[0] = "--dir";
            all[1] = Dir;
            args.CopyTo(all, 2);
            System.Console.SetOut(Out);
            Game = Session.Start(all, false);
            return Game;
        }

        // The game quits and starts again in the same folder, as a new process would.
        protected Session Restart(params string[] args)
        {
            StandInGame.Reset();
            new Harmony("tests").UnpatchAll();
            return Start(args);
        }

        protected void Do(params string[] lines)
        {
            foreach (string line in lines) Game.Do(line);
        }

        public virtual void Dispose()
        {
            System.Console.SetOut(_stdout);
            StandInGame.Reset();
            new Harmony("tests").UnpatchAll();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
