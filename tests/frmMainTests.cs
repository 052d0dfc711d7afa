using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace FilesObfuscator.Tests
{
    // Drives the main window as the program shows it: a folder with two files and a sub-folder.
    public class frmMainTests : IDisposable
    {
        /// <summary>
        /// Random name under the temp folder; Dispose removes it, plus the side file named after it
        /// with .ran appended.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly frmMain Form = new frmMain();

        public frmMainTests()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "sub"));
            File.WriteAllText(Path.Combine(Folder, "a.txt"), "few bytes");
            File.WriteAllBytes(Path.Combine(Folder, "big.bin"), Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllText(Path.Combine(Folder, "sub", "c.txt"), "inner file");
            Form.Show();
            Form.Controls["txtFolder"].Text = Folder;
        }

        public void Dispose()
        {
            Form.Dispose();
            Directory.Delete(Folder, true);
            // Only the open tests' script writes this side file.
            File.Delete(Folder + ".ran");
        }

        /// <summary>
        /// The password is set first, and its TextChanged rebuilds the list before the click.
        /// </summary>
        void Click(string Button, string Password)
        {
            Form.Controls["txtPassword"].Text = Password;
            ((Button)Form.Controls[Button]).PerformClick();
        }

        string[] Items(string List) => ((ListBox)Form.Controls[List]).Items.Cast<string>().ToArray();

        /// <summary>
        /// Equal snapshots mean equal relative names and equal bytes; the root folder itself is not
        /// a key.
        /// </summary>
        Dictionary<string, string> Tree() => Directory.GetFileSystemEntries(Folder, "*", SearchOption.AllDirectories)
            .ToDictionary(P => P.Substring(Folder.Length), P => File.Exists(P) ? Convert.ToBase64String(File.ReadAllBytes(P)) : "");

        // Under Mono only a file with the run bit starts: a script that records what it read of itself, obfuscated.
        string ScriptText => "#!/bin/sh\ncat \"$0\" > \"" + Folder + ".ran\"\n";

        string Script()
        {
            // Naming the script after the folder ties its name and the .ran path to Folder.
            string Name = Path.Combine(Folder, Path.GetFileName(Folder) + ".sh");
            File.WriteAllText(Name, ScriptText);
            Chmod(Name);
            Click("btnObfuscate", "secret");
            return Items("lstFiles").Single(L => L.EndsWith(".sh")).Split(' ')[0];
        }

        static void Chmod(string Name) => Process.Start("chmod", "+x \"" + Name + "\"").WaitForExit();

        string[] Open(string ObfuscatedName, bool TempCopy, int Steps)
        {
            int Before = Items("lstLog").Length;
            ((CheckBox)Form.Controls["chkTempCopy"]).Checked = TempCopy;
            ((ListBox)Form.Controls["lstFiles"]).SelectedIndex = Array.FindIndex(Items("lstFiles"), L => L.StartsWith(ObfuscatedName));
            ((Button)Form.Controls["btnOpen"]).PerformClick();

            Stopwatch Watch = Stopwatch.StartNew();
            while (Items("lstLog").Length < Before + Steps && Watch.Elapsed.TotalSeconds < 20)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return Items("lstLog").Skip(Before).ToArray();
        }

        [Fact]
        public void OpenInPlaceRunsThePlainFileThenObfuscatesItAgain()
        {
            string ObfuscatedName = Script();
            var Obfuscated = Tree();
            string Name = Path.GetFileName(Folder) + ".sh";

            Assert.Equal(new[] { "Deobfuscate: " + Name, "Run: " + Path.Combine(Folder, Name), "Obfuscate: " + Name }, Open(ObfuscatedName, false, 3));
            Assert.Equal(ScriptText, File.ReadAllText(Folder + ".ran"));
            Assert.Equal(Obfuscated, Tree());
        }

        [Fact]
        public void OpenFromTempCopyRunsTheCopyThenDeletesIt()
        {
            string ObfuscatedName = Script();
            var Obfuscated = Tree();
            string Copy = Path.Combine(Path.GetTempPath(), ObfuscatedName);
            string PlainCopy = Path.Combine(Path.GetTempPath(), Path.GetFileName(Folder) + ".sh");
            // The copy keeps the run bit of a file already in its place.
            File.WriteAllText(Copy, "");
            Chmod(Copy);

            Assert.Equal(new[] { "Copy: " + ObfuscatedName + " to " + Copy, "Deobfuscate: " + Path.GetFileName(PlainCopy), "Run: " + PlainCopy, "Delete: " + PlainCopy }, Open(ObfuscatedName, true, 4));
            Assert.Equal(ScriptText, File.ReadAllText(Folder + ".ran"));
            Assert.Equal(Obfuscated, Tree());
            Assert.False(File.Exists(PlainCopy) || File.Exists(Copy));
        }

        [Fact]
        public void ObfuscateRenamesAndScramblesAllButTheChosenFolder()
        {
            var Before = Tree();
            Click("btnObfuscate", "secret");

            var After = Tree();
            // Four entries in all: three files and sub, each renamed.
            Assert.Equal(4, After.Count);
            Assert.All(After.Keys, P => Assert.EndsWith(".obfu", P));
            Assert.Empty(After.Values.Intersect(Before.Values.Where(V => V != "")));
            // Sorted, because the log order follows the order of GetFiles and GetDirectories.
            Assert.Equal(new[] { "Obfuscate: a.txt", "Obfuscate: big.bin", "Obfuscate: c.txt", "Obfuscate: sub" }, Items("lstLog").OrderBy(L => L));
            Assert.Contains(Items("lstFiles"), L => L.EndsWith(".obfu  ->  big.bin"));

            Click("btnObfuscate", "secret");
            Assert.Equal(8, Items("lstLog").Length);
            Assert.All(Items("lstLog").Skip(4), L => Assert.StartsWith("Already obfuscated: ", L));
        }

        [Fact]
        public void DeobfuscateGivesBackNamesAndBytes()
        {
            var Before = Tree();
            Click("btnObfuscate", "secret");
            Click("btnDeobfuscate", "secret");

            Assert.Equal(Before, Tree());
            Assert.Contains("Deobfuscate: big.bin", Items("lstLog"));
            // Only the top level is listed, and no arrows appear once the names are plain.
            Assert.Equal(new[] { "a.txt", "big.bin", "sub" }, Items("lstFiles").OrderBy(L => L));
        }

        [Fact]
        public void WrongPasswordIsLoggedAndLeavesFilesObfuscated()
        {
            Click("btnObfuscate", "secret");
            var Obfuscated = Tree();
            Click("btnDeobfuscate", "other");

            Assert.Equal(Obfuscated, Tree());
            // One wrong-password line for each of the three files; the folder comes last because
            // ProcessFolder handles it after its contents.
            Assert.Equal(3, Items("lstLog").Count(L => L.StartsWith("Wrong password for: ")));
            Assert.Contains("Folder deobfuscation fault for: ", Items("lstLog").Last());
            // No entry gets a recovered name under the wrong password.
            Assert.All(Items("lstFiles"), L => Assert.DoesNotContain("->", L));
        }
    }
}
