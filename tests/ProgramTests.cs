/*
 * Runs Program.Main end to end through reflection, with folder paths queued on standard input and
 * standard output captured, then checks the files in each folder's output and Scanned Originals
 * directories and the console text. Every job test builds a fresh temporary folder, writes fake
 * .mdp files whose embedded XML lists layer names, calls Run, and inspects the results. The rule
 * tests call the layer-name reader and the name-cleaning helpers directly on single inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace MedibangSorter
{
    // Drives Main as the program runs: folder paths on standard input, the output read back.
    public class JobTests
    {
        // Hands out the given lines, then throws, since Main asks for folders until it is closed.
        class Lines : TextReader
        {
            public Queue<string> Given;
            /// <summary>
            /// Running out of queued lines throws EndOfStreamException, and that is what ends
            /// Main's loop.
            /// </summary>
            public override string ReadLine() { return Given.Count > 0 ? Given.Dequeue() : throw new EndOfStreamException(); }
        }

        /// <summary>
        /// Console.SetOut and SetIn replace process-wide streams and are not restored afterwards,
        /// so anything else writing to the console in the same process lands in this writer.
        /// </summary>
        static string Run(params string[] folders)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new Lines { Given = new Queue<string>(folders) });
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Main is private, so it is invoked by reflection, and anything it throws comes back
            // wrapped in TargetInvocationException. The inner type is checked so that only the
            // expected end of input counts as a normal finish.
            var ex = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new string[0] }));
            Assert.IsType<EndOfStreamException>(ex.InnerException);
            return output.ToString();
        }

        internal static string Folder(string name = "sorter")
        {
            // A new GUID suffix means each call gets an empty folder and never sees files left by
            // an earlier run.
            string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static byte[] Mdp(string folder, string file, params string[] layers)
        {
            string xml = "<Mdiapp><Layers>" + string.Concat(layers.Select(l => "<Layer name=\"" + l + "\"/>")) + "</Layers></Mdiapp>";
            // The XML follows a short binary prefix. The returned bytes let tests compare an
            // output copy byte for byte with its source.
            byte[] bytes = new byte[] { 0x6d, 0x64, 0x69, 0x00, 0x01, 0x02 }.Concat(Encoding.UTF8.GetBytes(xml)).ToArray();
            File.WriteAllBytes(Path.Combine(folder, file), bytes);
            return bytes;
        }

        [Fact]
        public void SortsAFolder()
        {
            string folder = Folder();
            byte[] a = Mdp(folder, "a.mdp", "📅 2021-05-06 sketch", "Background");

            string output = Run(folder);

            Assert.Equal(a, File.ReadAllBytes(Path.Combine(folder, "output", "2021-05-06.mdp")));
            // Only the first layer name holds a date, so exactly one copy is made, named from that
            // cleaned layer name.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "output")));
            Assert.True(File.Exists(Path.Combine(folder, "Scanned Originals", "a.mdp")));
            Assert.False(File.Exists(Path.Combine(folder, "a.mdp")));
            Assert.Contains("Trying " + Path.Combine(folder, "a.mdp"), output);
            // The progress line is 100 characters, followed by done/total; with one file and none
            // finished it is all dashes and (0/1).
            Assert.Matches(@"\n-{100}\0?\r?\n\(0/1\)", output);
        }

        [Fact]
        public void NumbersTheSameDateTwice()
        {
            string folder = Folder();
            byte[] a = Mdp(folder, "a.mdp", "📅 2021-05-06 sketch");
            byte[] b = Mdp(folder, "b.mdp", "2021-05-06");

            string output = Run(folder);

            // With one of two files done, half the bar is filled: 50 '#' then 50 '-', then (1/2).
            Assert.Matches(@"\n#{50}-{50}\0?\r?\n\(1/2\)", output);
            // The second file with the same date gets the " (1) " suffix. The test does not fix
            // which source ends up with which name, so it checks both ways.
            var copies = new[] { "2021-05-06.mdp", "2021-05-06 (1) .mdp" }.Select(f => File.ReadAllBytes(Path.Combine(folder, "output", f)));
            Assert.Contains(copies, c => c.SequenceEqual(a));
            Assert.Contains(copies, c => c.SequenceEqual(b));
        }

        [Fact]
        public void CopiesEveryDateLayerAndMovesTheOriginalOnce()
        {
            string folder = Folder();
            Mdp(folder, "c.mdp", "2022-01-01", "2022-01-02");
            // An original whose name is taken in Scanned Originals stays where it is.
            Mdp(folder, "d.mdp", "2022-02-02");
            Directory.CreateDirectory(Path.Combine(folder, "Scanned Originals"));
            File.WriteAllText(Path.Combine(folder, "Scanned Originals", "d.mdp"), "older");

            string output = Run(folder);

            Assert.True(File.Exists(Path.Combine(folder, "output", "2022-01-01.mdp")));
            Assert.True(File.Exists(Path.Combine(folder, "output", "2022-01-02.mdp")));
            Assert.True(File.Exists(Path.Combine(folder, "Scanned Originals", "c.mdp")));
            Assert.False(File.Exists(Path.Combine(folder, "c.mdp")));
            Assert.True(File.Exists(Path.Combine(folder, "output", "2022-02-02.mdp")));
            Assert.True(File.Exists(Path.Combine(folder, "d.mdp")));
            Assert.Equal("older", File.ReadAllText(Path.Combine(folder, "Scanned Originals", "d.mdp")));
            Assert.Contains("Could not move " + Path.Combine(folder, "d.mdp"), output);
        }

        [Fact]
        public void ReportsAnotherFileTypeAndLeavesIt()
        {
            // The folder's own name contains "mdp", so the rejection of notes.txt shows that the
            // file's type is not judged from text anywhere in its full path.
            string folder = Folder("mdp-work");
            Mdp(folder, "e.mdp", "2024-02-02");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");

            string output = Run(folder);

            Assert.Contains("Invalid file type " + Path.Combine(folder, "notes.txt"), output);
            Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "output", "2024-02-02.mdp")));
        }

        [Fact]
        public void AsksForTheNextFolder()
        {
            string first = Folder(), second = Folder();
            Mdp(first, "a.mdp", "2021-05-06");
            Mdp(second, "b.mdp", "2023-03-03");

            string output = Run(first, second);

            // Three prompts for two folders: one per folder, plus the prompt whose read hits end
            // of input.
            Assert.Equal(3, output.Split(new[] { "Where are the files?" }, StringSplitOptions.None).Length - 1);
            Assert.True(File.Exists(Path.Combine(first, "output", "2021-05-06.mdp")));
            Assert.True(File.Exists(Path.Combine(second, "output", "2023-03-03.mdp")));
        }
    }

    // The rules the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void KeepsOnlyDateLayerNames()
        {
            string folder = JobTests.Folder();
            JobTests.Mdp(folder, "a.mdp", "2020-01-01", "x 📅", "y 📆", "z 🗓", "Background", "x2020");

            var read = typeof(Program).GetMethod("getLayerNamesFromFile", BindingFlags.NonPublic | BindingFlags.Static);
            var names = (List<string>)read.Invoke(null, new object[] { Path.Combine(folder, "a.mdp") });

            // "Background" and "x2020" are dropped, while a full date or any of the three calendar
            // emoji keeps a name.
            Assert.Equal(new[] { "2020-01-01", "x 📅", "y 📆", "z 🗓" }, names);

            // A file without the closing Layers tag gives no names.
            File.WriteAllText(Path.Combine(folder, "b.mdp"), "<Mdiapp><Layers><Layer name=\"2020-01-01\"/>");
            Assert.Empty((List<string>)read.Invoke(null, new object[] { Path.Combine(folder, "b.mdp") }));
        }

        [Fact]
        public void CleansANameAsMainDoes()
        {
            // Traced: removing non-ASCII gives " 2021-05-06 sketch", removing spaces gives
            // "2021-05-06sketch", and the cut at 's' leaves "2021-05-06".
            string name = Program.removeNonWhitelisted(Program.removeAllSpaces(Program.removeNonAscii("📅 2021-05-06 sketch")));
            Assert.Equal("2021-05-06", name);
            // Cut from the first disallowed character after the first one; the first is never checked.
            Assert.Equal("x2021(1)", Program.removeNonWhitelisted("x2021(1)"));
            Assert.Equal("2021", Program.removeNonWhitelisted("2021a-05"));
        }
    }
}
