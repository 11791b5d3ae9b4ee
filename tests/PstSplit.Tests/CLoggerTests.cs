/*
 * Checks two things about CLogger. WriteLog should append a line ending in " : " plus the text,
 * naming the calling method, to a file under Config/Logs beside the assembly. EnsureLongPath
 * should leave blank and relative paths as given, normalise rooted ones, and add the \\?\ prefix
 * at the length limit.
 */
using PstSplit.loggers;
using Xunit;

namespace PstSplit.Tests
{
    public class CLoggerTests
    {
        [Fact]
        public void WriteLog_PutsCallerAndTextIntoFileUnderConfigLogs()
        {
            // A fresh Guid makes the line unique, so Single finds only this call's entry even when
            // older log lines stay in the folder.
            string text = "entry " + Guid.NewGuid();

            CLogger.GetObject().WriteLog(text);

            string logFolder = Path.Combine(Path.GetDirectoryName(typeof(CLogger).Assembly.Location)!, "Config", "Logs");
            string entry = Directory.GetFiles(logFolder)
                .SelectMany(File.ReadAllLines)
                .Single(line => line.EndsWith(" : " + text));
            Assert.Contains(" : " + nameof(WriteLog_PutsCallerAndTextIntoFileUnderConfigLogs) + " : ", entry);
        }

        [Fact]
        public void EnsureLongPath_PrefixesOnlyRootedPathsOf260OrMore()
        {
            Assert.Equal(" ", CLogger.EnsureLongPath(" "));
            Assert.Equal("logs/a.txt", CLogger.EnsureLongPath("logs/a.txt"));
            // A short rooted path comes back in full form with ".." resolved, but unprefixed.
            Assert.Equal(Path.GetFullPath("/tmp/b.txt"), CLogger.EnsureLongPath("/tmp/a/../b.txt"));

            string shortest = Path.GetFullPath("/" + new string('a', 259));
            Assert.Equal(shortest.Length - 1, CLogger.EnsureLongPath(shortest[..^1]).Length);
            Assert.Equal(@"\\?\" + shortest, CLogger.EnsureLongPath(shortest));
        }
    }
}
