/*
 * Tests VideoTreeDataSource on the shipped list, each on a fresh instance: loading, the video a
 * position maps to, following playback time, moving on at a video's end, start ids and restoring a
 * saved position.
 */
using System.ComponentModel;
using System.IO;
using VideoBrowser;
using Xunit;
using MediaDetails = VideoBrowser.VideoTreeDataSource.MediaDetails;
using RelativePos = VideoBrowser.VideoTreeDataSource.RelativePos;
using TreePosition = VideoBrowser.VideoTreeDataSource.TreePosition;

// Runs on the shipped VideoBrowser.xml: chapter "intro" (intro.wmv, segments welcome 0 s,
// tree 2 s, play 4 s) and the online-only chapter "online".
public class VideoTreeDataSourceTests
{
    /// <summary>
    /// Asserting the load here stops any test early when the list cannot be read.
    /// </summary>
    private static VideoTreeDataSource Load()
    {
        VideoTreeDataSource ds = new VideoTreeDataSource();
        Assert.True(ds.Initialize());
        return ds;
    }

    [Fact]
    public void ShippedListGivesChaptersAndDisclaimerAndAMissingListFails()
    {
        VideoTreeDataSource ds = Load();
        Assert.Equal(new[] { "intro", "online" }, ds.Chapters.ConvertAll(c => c.Id));
        Assert.Equal(3, ds.Chapters[0].Segments.Count);
        Assert.NotEqual("", ds.disclaNode.text);

        string list = Path.Combine(AppBoxInfo.GetInstance().AppInstalledContentDir, "VideoBrowser.xml");
        // With the list moved aside XDocument.Load throws and Initialize returns false; finally
        // puts it back for the other tests.
        File.Move(list, list + ".away");
        try
        {
            Assert.False(new VideoTreeDataSource().Initialize());
        }
        finally
        {
            File.Move(list + ".away", list);
        }
    }

    [Fact]
    public void PickingASegmentGivesItsVideoAndStart()
    {
        VideoTreeDataSource ds = Load();
        MediaDetails details;
        // Segment 1 is tree, starting at 2 seconds in intro.wmv, which has a local path, so
        // SeekPos returns true.
        Assert.True(ds.SeekPos(ds.Chapters[0].Segments[1], out details));
        Assert.True(details.Valid);
        Assert.Equal("intro.wmv", details.vidNode.path);
        Assert.Equal("", details.vidNode.LangDir);
        Assert.Equal(2, details.posNode.StartSeconds);
        Assert.Same(ds.Chapters[0].Segments[1], ds.GetSelectPosNode());
        Assert.True(details.vidNode.SameVideo(ds.Chapters[0].vidNode));
        Assert.False(details.vidNode.SameVideo(null));
    }

    [Fact]
    public void OnlineOnlyChapterGivesFalseWithItsPage()
    {
        VideoTreeDataSource ds = Load();
        MediaDetails details;
        // The online chapter has no video attribute, so its path is empty and SeekPos gives false.
        Assert.False(ds.SeekPos(ds.Chapters[1], out details));
        Assert.Equal("http://support.example/videos/more", details.vidNode.online);
        Assert.False(details.vidNode.EmbedWebPage);
    }

    [Fact]
    public void TreeFollowsTheTimeAndAnUnchangedPositionSelectsNothingAnew()
    {
        VideoTreeDataSource ds = Load();
        SegmentNode tree = ds.Chapters[0].Segments[1];
        MediaDetails details;
        // SeekTime only works within the selected chapter, so chapter 0 is selected first.
        ds.SeekPos(ds.Chapters[0], out details);

        // Of the starts 0, 2 and 4, the last at or before 3 is tree's.
        ds.SeekTime(3, out details);
        Assert.Same(tree, details.posNode);
        Assert.True(tree.IsSelected);
        Assert.False(ds.Chapters[0].IsSelected);

        int changes = 0;
        tree.PropertyChanged += (object sender, PropertyChangedEventArgs e) => changes++;
        // 2 seconds still gives tree, already selected, so no event is raised.
        ds.SeekTime(2, out details);
        Assert.Equal(0, changes);

        // 5 seconds moves to play, which clears tree's IsSelected: one event.
        ds.SeekTime(5, out details);
        Assert.Same(ds.Chapters[0].Segments[2], details.posNode);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void EndOfAVideoMovesOnAndAfterTheLastGoesBackToTheChaptersFirstSegment()
    {
        VideoTreeDataSource ds = Load();
        MediaDetails details;
        ds.SeekPos(ds.Chapters[0].Segments[2], out details);

        // From the chapter's last segment this goes back to its first.
        Assert.True(ds.SeekRelativePos(RelativePos.ePosFirstInChapter, out details));
        Assert.Same(ds.Chapters[0].Segments[0], details.posNode);
        Assert.True(details.posNode.IsSelected);

        ds.SeekPos(ds.Chapters[0].Segments[2], out details);
        // The position after chapter 0's last segment is the next chapter.
        Assert.True(ds.SeekRelativePos(RelativePos.eNextPos, out details));
        Assert.Same(ds.Chapters[1], details.posNode);
        // Chapter 1 is the last position, so there is no next and the selection stays on it; a
        // chapter without segments is then its own first position.
        Assert.False(ds.SeekRelativePos(RelativePos.eNextPos, out details));
        Assert.True(ds.SeekRelativePos(RelativePos.ePosFirstInChapter, out details));
        Assert.Same(ds.Chapters[1], details.posNode);
    }

    [Fact]
    public void StartIdSelectsItsPositionAndAnUnknownOrEmptyIdNone()
    {
        VideoTreeDataSource ds = Load();
        Assert.False(ds.SelectFirstMatchingVideoPos("nothing"));
        Assert.False(ds.SelectFirstMatchingVideoPos(""));
        // Neither failed lookup selected anything on this fresh instance.
        Assert.Null(ds.GetSelectPosNode());

        Assert.True(ds.SelectFirstMatchingVideoPos("tree"));
        Assert.Same(ds.Chapters[0].Segments[1], ds.GetSelectPosNode());
        Assert.True(ds.Chapters[0].Segments[1].IsSelected);
    }

    [Fact]
    public void SavedPositionComesBackAndOneThatNoLongerExistsFallsBack()
    {
        VideoTreeDataSource closing = Load();
        MediaDetails details;
        closing.SeekPos(closing.Chapters[0].Segments[1], out details);
        TreePosition saved = closing.GetSelectVideoPos();
        Assert.Equal(0, saved.nChapter);
        Assert.Equal(1, saved.nSegment);

        VideoTreeDataSource starting = Load();
        starting.SelectVideoPos(saved);
        Assert.Same(starting.Chapters[0].Segments[1], starting.GetSelectPosNode());

        // Chapter 1 has no segments, so segment 4 falls back to the chapter.
        starting.SelectVideoPos(new TreePosition(1, 4));
        Assert.Same(starting.Chapters[1], starting.GetSelectPosNode());
        // Chapter 7 does not exist, so the first chapter itself is selected, not its segment 0.
        starting.SelectVideoPos(new TreePosition(7, 0));
        Assert.Same(starting.Chapters[0], starting.GetSelectPosNode());
    }
}
