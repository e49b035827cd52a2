/*
 * Tests that GetStageSpecificUri throws FileNotFoundException when no stage file sits beside the
 * test binaries. With a file mapping one base address to another, a matching address is rewritten
 * and keeps its path, even with an uppercase scheme, while an unmatched address comes back
 * unchanged.
 */
using Torderel.CalvaNor.Info;

namespace Security.Tests.Info;

/// <summary>Shares a collection with the tests that resolve addresses through the stage file, so they never run while it exists.</summary>
[Collection("StageFile")]
public class TorderelStagingTests
{
    [Fact]
    public void GetStageSpecificUri_MapsByStageFile_AndThrowsFileNotFoundWithoutOne()
    {
        var stageFile = Path.Combine(AppContext.BaseDirectory, "TorderelStaging.json");
        // Deleting first guarantees the missing-file case even if an earlier run left the file
        // behind.
        File.Delete(stageFile);
        Assert.Throws<FileNotFoundException>(() => TorderelStaging.GetStageSpecificUri("https://login.example.test/"));

        File.WriteAllText(stageFile, """{ "https://login.example.test/": "https://login-test.example.test/" }""");
        try
        {
            Assert.Equal("https://login-test.example.test/oauth", TorderelStaging.GetStageSpecificUri("HTTPS://login.example.test/oauth").ToString());
            Assert.Equal("https://other.example.test/", TorderelStaging.GetStageSpecificUri("https://other.example.test/").ToString());
        }
        finally
        {
            // Removing the file in finally keeps it from leaking into other tests, even when an
            // assertion fails.
            File.Delete(stageFile);
        }
    }
}
