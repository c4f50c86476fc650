/*
 * Tests vbe.exe's command-line arguments and its SET, BUILD, MOVE and IMPORT config commands, each
 * through a separate process started in root.
 */
using System;
using System.IO;
using Xunit;

namespace vbe.Tests
{
    /// <summary>The arguments, SET with BUILD and Shell.zip, MOVE and IMPORT.</summary>
    public class LocalJobs : Runner
    {
        [Fact]
        public void ArgumentsInAnyOrderLastWorkdirWinsAndNoConfigDoesNothing()
        {
            File.WriteAllText(Path.Combine(root, "vbe.cfg"), "BUILD\n");
            string other = Path.Combine(root, "other");
            Directory.CreateDirectory(other);
            // Both --workdir arguments surround --config; the later one, Work, must receive
            // vbewcfg.env while other stays empty.
            Assert.Equal(0, Run($"--workdir={other}", "--config=vbe.cfg", $"--workdir={Work}").code);
            Assert.True(File.Exists(Path.Combine(Work, "vbewcfg.env")));
            Assert.Empty(Directory.GetFiles(other));
            // The work directory defaults to the current one.
            Assert.Equal(0, Run("--config=vbe.cfg").code);
            Assert.True(File.Exists(Path.Combine(root, "vbewcfg.env")));
            // The file is removed so the next run, which has a work directory but no config, can
            // be checked to leave Work entirely empty.
            File.Delete(Path.Combine(Work, "vbewcfg.env"));
            Assert.Equal(0, Run($"--workdir={Work}").code);
            Assert.Empty(Directory.GetFileSystemEntries(Work));
        }

        [Fact]
        public void SetValuesAreWrittenByBuildBesideShellZip()
        {
            Zip("Shell.zip", "Shell/README", "read me");
            // A $ in a SET value stands for the work directory, so $\out becomes Work\out.
            RunConfig("SET NAME=demo", @"SET FLAGS=-Dx=1;$\out", "BUILD");
            Assert.Equal("read me", Read("Shell", "README"));
            // Each SET becomes a NAME|value line in SET order; carriage returns are stripped so
            // line endings don't matter.
            Assert.Equal($"NAME|demo\nFLAGS|-Dx=1;{Work}\\out\n", Read("vbewcfg.env").Replace("\r", ""));
        }

        [Fact]
        public void MoveMovesTheFile()
        {
            File.WriteAllText(Path.Combine(Work, "a.txt"), "hello");
            // $ stands for the work directory here too.
            RunConfig(@"MOVE $\a.txt $\b.txt");
            Assert.False(File.Exists(Path.Combine(Work, "a.txt")));
            Assert.Equal("hello", Read("b.txt"));
        }

        [Fact]
        public void ImportCopiesAPluginSkipsAMissingOneAndKeepsAnExistingTarget()
        {
            File.WriteAllText(Path.Combine(root, "Plugins", "p.dll"), "first");
            RunConfig("IMPORT p.dll", "IMPORT missing.dll");
            // Only p.dll may arrive; the missing plugin must not fail the run, since RunConfig
            // asserts a zero exit.
            Assert.Equal(new[] { "p.dll" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(Work, "Shell", "Plugins")), Path.GetFileName));
            Assert.Equal("first", Read("Shell", "Plugins", "p.dll"));
            // The source changes to "second", but the target already exists and must keep "first".
            File.WriteAllText(Path.Combine(root, "Plugins", "p.dll"), "second");
            RunConfig("IMPORT p.dll");
            Assert.Equal("first", Read("Shell", "Plugins", "p.dll"));
        }
    }
}
