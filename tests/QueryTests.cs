/*
 * Tests Query.Run end to end by tab-joining its fields in the order handler id, path, output file
 * and mode, then reading what Run wrote to the output file. Exit code 0 means success, 2 follows a
 * missing mode field, and 1 comes with an "EX:" line naming the exception type.
 */
using System;
using System.IO;
using Xunit;

namespace ShellMenuQuery.Tests {
    public class QueryTests {
        private const string MenuHandler = "{6A1F0C2E-3B4D-4E5F-9A8B-1C2D3E4F5A61}";
        private const string ExplorerCommand = "{6A1F0C2E-3B4D-4E5F-9A8B-1C2D3E4F5A62}";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp folder and
        /// output file.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        private string Output { get { return Path.Combine(folder, "out.txt"); } }

        private int Run(params string[] fields) {
            return Query.Run(String.Join("\t", fields));
        }

        private string Sample(string name) {
            string path = Path.Combine(folder, name);
            // The file stays empty because the assertions depend only on its path and extension:
            // a.txt yields verbs, b.dat none.
            File.WriteAllText(path, "");
            return path;
        }

        [Fact]
        public void ItemModeJoinsTheHandlersCaptionsForTheSelection() {
            Assert.Equal(0, Run(MenuHandler, Sample("a.txt"), Output, "item"));
            Assert.Equal("Copy to " + folder + " | Properties | Check against " + folder, File.ReadAllText(Output));
        }

        [Fact]
        public void BackgroundModeJoinsTheHandlersCaptionsForTheFolder() {
            Assert.Equal(0, Run(MenuHandler, folder, Output, "background"));
            Assert.Equal("New file in " + folder + " | Paste | Refresh " + folder, File.ReadAllText(Output));
        }

        [Fact]
        public void VerbsModeListsTheVerbsOfTheFilesExtension() {
            Assert.Equal(0, Run("", Sample("a.txt"), Output, "verbs"));
            Assert.Equal("open\t&Open\nprint\t&Print\nedit\t&Edit\n", File.ReadAllText(Output));
            // Verbs mode accepts an empty or "-" handler field, and an extension with no verbs
            // leaves the output empty.
            Assert.Equal(0, Run("-", Sample("b.dat"), Output, "verbs"));
            Assert.Equal("", File.ReadAllText(Output));
        }

        [Fact]
        public void CommandsModeWritesALineForEachExplorerCommandOnly() {
            // The semicolon list skips the malformed id and the menu handler, and writes the
            // command's id in lower case.
            Assert.Equal(0, Run(ExplorerCommand + ";nonsense;" + MenuHandler, Sample("a.txt"), Output, "commands"));
            Assert.Equal(ExplorerCommand.ToLowerInvariant() + "\tSample command for 1 item(s)\tlibsamplecommand.so,0\n", File.ReadAllText(Output));
        }

        [Fact]
        public void RunReportsBadInput() {
            // With only three fields Run returns 2 before creating the output file.
            Assert.Equal(2, Run(MenuHandler, Sample("a.txt"), Output));
            Assert.False(File.Exists(Output));
            Assert.Equal(1, Run("not-a-guid", Sample("a.txt"), Output, "item"));
            Assert.StartsWith("EX:FormatException:", File.ReadAllText(Output));
            Assert.Equal(1, Run(ExplorerCommand, Sample("a.txt"), Output, "item"));
            Assert.StartsWith("EX:InvalidCastException:", File.ReadAllText(Output));
            // A selection path that does not exist still returns 0, with empty output.
            Assert.Equal(0, Run(MenuHandler, Path.Combine(folder, "missing.txt"), Output, "item"));
            Assert.Equal("", File.ReadAllText(Output));
        }
    }
}
