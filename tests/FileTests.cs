/*
 * Checks the drawings file store in a temporary folder of its own: saved strokes load back
 * unchanged, paths stay under that folder, and a damaged file is moved aside under the given
 * stamp. Dispose deletes the folder with everything written into it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so every test gets a folder no other run shares.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "rista-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

        [Fact]
        public void SavedDrawingsLoadBackAsTheyWere()
        {
            Stroke s = Make.Line(4, -9, 12, -24576, 5, 24576, -5, 1, 1);
            // The double space, percent sign, non-ASCII letter and trailing newline in the name
            // must all survive the save for the tuple check below to pass.
            s.Name = "Anna  B % ü\n"; s.Color = 2; s.Width = 1;
            string path = StrokeFileStorage.PrivatePathFor(_dir, "My World", 77, 5);
            Assert.StartsWith(Path.Combine(_dir, "private") + Path.DirectorySeparatorChar, path);
            // A world name of ../w must still put the file directly in the base folder.
            Assert.Equal(_dir, Path.GetDirectoryName(StrokeFileStorage.PathFor(_dir, "../w")));
            Assert.Null(StrokeFileStorage.Save(path, StrokeFile.Serialize(new[] { s, Make.Line(6, 1) }, 8)));

            LoadResult r = StrokeFileStorage.Load(path, "x");
            Assert.Equal(LoadStatus.Ok, r.Status);
            Assert.Equal(8, r.Contents.NextId);
            Stroke b = r.Contents.Strokes[0];
            Assert.Equal(2, r.Contents.Strokes.Count);
            Assert.Equal((4L, -9L, s.Name, 2, 1, 12), (b.Id, b.Owner, b.Name, b.Color, b.Width, b.Day));
            Assert.Equal(s.Xs.Concat(s.Zs), b.Xs.Concat(b.Zs));
            // Only one file after save and load, so nothing else is left beside it.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
        }

        /// <summary>
        /// The cases, in order: no header, no end line, a stroke with one value fewer than in the
        /// second case, a word where a number stands, and an end count of 1 with no stroke listed.
        /// </summary>
        [Theory]
        [InlineData("not a drawings file")]
        [InlineData("rista-drawings 1\nnext 3\ns 1 1 0 0 0 a 1 2 3 4\n")]
        [InlineData("rista-drawings 1\nnext 3\ns 1 1 0 0 0 a 1 2 3\nend 1\n")]
        [InlineData("rista-drawings 1\nnext 3\ns 1 1 zero 0 0 a 1 2 3 4\nend 1\n")]
        [InlineData("rista-drawings 1\nnext 3\nend 1\n")]
        public void ADamagedFileIsMovedAsideUnderTheStamp(string text)
        {
            string path = StrokeFileStorage.PathFor(_dir, "w");
            Directory.CreateDirectory(_dir);
            File.WriteAllText(path, text);
            LoadResult r = StrokeFileStorage.Load(path, "20240102030405");
            Assert.Equal(LoadStatus.Corrupt, r.Status);
            Assert.False(string.IsNullOrEmpty(r.Error));
            Assert.Contains("20240102030405", r.MovedTo);
            Assert.False(File.Exists(path));
            Assert.Equal(text, File.ReadAllText(r.MovedTo));
            Assert.Equal(LoadStatus.Missing, StrokeFileStorage.Load(path, "y").Status);
        }
    }
}
