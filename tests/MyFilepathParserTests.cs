/*
 * Checks that the path parser pulls the file name out of a path and rewrites Windows paths as
 * slash-separated ones.
 */
namespace ZalvoRix.Tests;

public class MyFilepathParserTests
{
    readonly MyFilepathParser parser = new();

    [Fact]
    public void TrimmaPercorsoFile_GivesTheFileName()
    {
        Assert.Equal("secondo.wav", parser.TrimmaPercorsoFile("/tmp/music/secondo.wav"));
    }

    [Fact]
    public void ConvertiFilepath_KeepsLinuxPathsAndTurnsWindowsPathsIntoThem()
    {
        Assert.Equal("/tmp/serata.json", parser.ConvertiFilepath("/tmp/serata.json"));
        Assert.Equal("/music/serata.json", parser.ConvertiFilepath(@"C:\music\serata.json"));
    }
}
