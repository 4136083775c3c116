using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PeldeBex.Rista
{
    internal sealed class StrokeFileContents
    {
        public readonly List<Stroke> Strokes = new List<Stroke>();
        public long NextId = 1;
    }

    internal enum LoadStatus { Ok, Corrupt, Missing }

    internal sealed class LoadResult
    {
        public LoadStatus Status;
        public StrokeFileContents Contents;
        public string Error;
        // Where a damaged file was moved, or null where it could not be.
        public string MovedTo;
    }

    // The drawings as text, one line per stroke, so a file can be read and mended by hand:
    //
    //   rista-drawings 1
    //   next 3
    //   s <id> <owner> <colour> <width> <day> <escaped name> <x> <z> <x> <z> ...
    //   end <number of strokes>
    //
    // The end line shows that the file was written whole. Lines that break the rules still read;
    // StrokeStore.Restore skips them.
    internal static class StrokeFile
    {
        private const string Header = "rista-drawings 1";

        public static string Serialize(IList<Stroke> strokes, long nextId)
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            sb.Append("next ").Append(nextId.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (Stroke s in strokes)
            {
                sb.Append("s ").Append(N(s.Id)).Append(' ').Append(N(s.Owner)).Append(' ').Append(N(s.Color))
                  .Append(' ').Append(N(s.Width)).Append(' ').Append(N(s.Day)).Append(' ')
                  .Append(Uri.EscapeDataString(s.Name ?? ""));
                for (int i = 0; i < s.Count; i++) sb.Append(' ').Append(N(s.Xs[i])).Append(' ').Append(N(s.Zs[i]));
                sb.Append('\n');
            }
            sb.Append("end ").Append(N(strokes.Count)).Append('\n');
            return sb.ToString();
        }

        // Throws FormatException, naming the line, on text that is not a whole drawings file.
        public static StrokeFileContents Parse(string text)
        {
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            if (lines[0] != Header) throw new FormatException("not a Rista drawings file");
            if (lines.Length < 3 || !lines[1].StartsWith("next ", StringComparison.Ordinal)) throw new FormatException("no next id on line 2");
            var c = new StrokeFileContents { NextId = Long(lines[1].Substring(5), 2) };
            int at = 2;
            for (; at < lines.Length && lines[at].StartsWith("s ", StringComparison.Ordinal); at++)
            {
                string[] f = lines[at].Split(' ');
                int line = at + 1;
                if (f.Length < 7 || (f.Length - 7) % 2 != 0) throw new FormatException("line " + line + " is not a stroke");
                int n = (f.Length - 7) / 2;
                var s = new Stroke
                {
                    Id = Long(f[1], line), Owner = Long(f[2], line), Color = Int(f[3], line), Width = Int(f[4], line),
                    Day = Int(f[5], line), Name = Uri.UnescapeDataString(f[6]), Xs = new int[n], Zs = new int[n],
                };
                for (int i = 0; i < n; i++) { s.Xs[i] = Int(f[7 + 2 * i], line); s.Zs[i] = Int(f[8 + 2 * i], line); }
                c.Strokes.Add(s);
            }
            if (at >= lines.Length || !lines[at].StartsWith("end ", StringComparison.Ordinal)
                || Long(lines[at].Substring(4), at + 1) != c.Strokes.Count)
                throw new FormatException("the file ends early or its count is wrong at line " + (at + 1));
            for (at++; at < lines.Length; at++)
                if (lines[at].Length > 0) throw new FormatException("text after the end on line " + (at + 1));
            return c;
        }

        private static string N(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        private static long Long(string s, int line)
        {
            long v;
            if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v))
                throw new FormatException("'" + s + "' on line " + line + " is not a number");
            return v;
        }

        private static int Int(string s, int line)
        {
            long v = Long(s, line);
            if (v < int.MinValue || v > int.MaxValue) throw new FormatException("'" + s + "' on line " + line + " is too large");
            return (int)v;
        }
    }

    internal static class StrokeFileStorage
    {
        public static string PathFor(string dir, string world)
        {
            return Path.Combine(dir, Safe(world) + ".txt");
        }

        // One file per world and player, so two players on one machine keep their lines apart.
        public static string PrivatePathFor(string dir, string world, long worldUid, long me)
        {
            return Path.Combine(dir, "private", Safe(world) + "-" + worldUid.ToString(CultureInfo.InvariantCulture)
                                                + "-" + me.ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        // A file that can't be read is moved aside under a name carrying the stamp, so the next save
        // does not overwrite what may still be mended by hand.
        public static LoadResult Load(string path, string stamp)
        {
            if (!File.Exists(path)) return new LoadResult { Status = LoadStatus.Missing };
            try
            {
                return new LoadResult { Status = LoadStatus.Ok, Contents = StrokeFile.Parse(File.ReadAllText(path, Encoding.UTF8)) };
            }
            catch (Exception e)
            {
                var result = new LoadResult { Status = LoadStatus.Corrupt, Error = e.Message };
                string aside = path + ".damaged-" + stamp;
                try { File.Move(path, aside); result.MovedTo = aside; }
                catch (Exception) { }
                return result;
            }
        }

        // Returns null or the error.
        public static string Save(string path, string text)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, text, new UTF8Encoding(false));
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        // World names become file names: anything but letters, digits, '-' and '_' is replaced,
        // which also keeps a name from climbing out of the folder.
        private static string Safe(string name)
        {
            var sb = new StringBuilder();
            foreach (char ch in name ?? "") sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            return sb.ToString();
        }
    }
}
