/*
 * Tests EXTRACT by building a zip in root/Resources with Runner.Zip, running vbe.exe on a config
 * that names it, and reading the extracted files back from Work.
 */
using System.IO;
using Xunit;

namespace vbe.Tests
{
    /// <summary>EXTRACT of ./Resources/NAME.zip under WORKDIR/Resources.</summary>
    public class ArchiveJobs : Runner
    {
        [Fact]
        public void ExtractUnpacksFilesWithoutDotsOrFolderEntriesIntoAFreshWorkdir()
        {
            // Entries go in name-then-text pairs; LICENSE has no dot, and a/b has no folder
            // entries of its own, so its folders must come from the file path.
            Zip("X.zip", "top.txt", "top", "a/b/deep.txt", "deep", "LICENSE", "licence");
            RunConfig("EXTRACT X.zip");
            Assert.Equal("top", Read("Resources", "top.txt"));
            Assert.Equal("deep", Read("Resources", "a", "b", "deep.txt"));
            Assert.Equal("licence", Read("Resources", "LICENSE"));
        }

        [Fact]
        public void ExtractRefusesAnEntryOutsideResources()
        {
            Zip("X.zip", "../x.txt", "evil");
            // Run is called directly because RunConfig would fail the test on the expected
            // non-zero exit.
            File.WriteAllText(Path.Combine(root, "vbe.cfg"), "EXTRACT X.zip\n");
            var (code, output) = Run("--config=vbe.cfg", $"--workdir={Work}");
            Assert.NotEqual(0, code);
            Assert.Contains("IOException", output);
            // Work must stay empty, so not even a Resources folder may be left behind.
            Assert.Empty(Directory.GetFileSystemEntries(Work));
        }
    }
}
