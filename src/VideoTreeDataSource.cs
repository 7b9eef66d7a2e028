/*
 * Reads the video list into chapters, each with its video and segments, plus a disclaimer, and
 * keeps at most one selected position. Every selection goes through Select, which sets the new
 * position's IsSelected before clearing the old one, so the bound tree follows. Initialize must
 * run first; the seek methods then select a position and return MediaDetails naming its chapter's
 * video, while GetSelectVideoPos and SelectVideoPos turn the selection into indexes and back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VideoBrowser
{
    /// <summary>
    /// A chapter's video: its file under Languages/&lt;LangDir&gt;/Videos and the web page to show
    /// when that file is not there.
    /// </summary>
    public class VideoNode
    {
        public string path = "";
        public string LangDir = "";     // "" for the program's language
        public string online = "";
        public bool EmbedWebPage;

        /// <summary>
        /// Two nodes name the same video when path and LangDir match; online and EmbedWebPage are
        /// not compared, and null is never the same.
        /// </summary>
        public bool SameVideo(VideoNode other)
        {
            return other != null && other.path == path && other.LangDir == LangDir;
        }
    }

    public class DisclaimerNode
    {
        public string text = "";
    }

    /// <summary>
    /// A chapter or segment of the tree. Times are whole seconds; an EndSeconds of -1 runs to the
    /// end of the video.
    /// </summary>
    public abstract class VideoPositionBase : INotifyPropertyChanged
    {
        private bool m_bIsSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Title { get; set; }
        public int StartSeconds { get; set; }
        public int EndSeconds { get; set; }
        /// <summary>
        /// A chapter refers to itself and a segment to its owner, so any position reaches its video
        /// through Chapter.vidNode.
        /// </summary>
        public ChapterNode Chapter { get; protected set; }

        public bool IsSelected
        {
            get { return m_bIsSelected; }
            set
            {
                // Setting the same value raises no PropertyChanged, so selecting an already
                // selected position notifies nothing.
                if ( m_bIsSelected == value )
                    return;
                m_bIsSelected = value;
                if ( PropertyChanged != null )
                    PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }
    }

    public class ChapterNode : VideoPositionBase
    {
        public VideoNode vidNode = new VideoNode();
        public List<SegmentNode> Segments { get; private set; }

        public ChapterNode()
        {
            Chapter = this;
            Segments = new List<SegmentNode>();
        }
    }

    public class SegmentNode : VideoPositionBase
    {
        public SegmentNode(ChapterNode chapter)
        {
            Chapter = chapter;
        }
    }

    /// <summary>
    /// The video list, VideoBrowser.xml in the installed content folder, and the position in it.
    /// Selecting a position sets its IsSelected, which the tree binds to.
    /// </summary>
    public class VideoTreeDataSource
    {
        public struct TreePosition
        {
            public int nChapter;
            public int nSegment;    // -1 for the chapter itself

            public TreePosition(int chapter, int segment)
            {
                nChapter = chapter;
                nSegment = segment;
            }
        }

        public struct MediaDetails
        {
            public bool Valid;
            public VideoNode vidNode;
            public VideoPositionBase posNode;

            /// <summary>
            /// A null position gives Valid false and a null vidNode.
            /// </summary>
            public MediaDetails(VideoPositionBase pos)
            {
                Valid = pos != null;
                posNode = pos;
                vidNode = Valid ? pos.Chapter.vidNode : null;
            }
        }

        public enum RelativePos
        {
            eNextPos,
            ePosFirstInChapter
        }

        public DisclaimerNode disclaNode;
        public List<ChapterNode> Chapters { get; private set; }
        private VideoPositionBase m_SelectedPos;

        public VideoTreeDataSource()
        {
            Chapters = new List<ChapterNode>();
        }

        /// <summary>
        /// Returns false on any exception, such as a missing file, malformed XML or a non-numeric
        /// start or end; chapters read before the failure stay in Chapters.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                XElement root = XDocument.Load(Path.Combine(AppBoxInfo.GetInstance().AppInstalledContentDir, "VideoBrowser.xml")).Root;
                disclaNode = new DisclaimerNode { text = ((string)root.Element("Disclaimer") ?? "").Trim() };
                foreach ( XElement xChapter in root.Elements("Chapter") )
                {
                    ChapterNode chapter = ReadPosition(new ChapterNode(), xChapter);
                    chapter.vidNode.path = (string)xChapter.Attribute("video") ?? "";
                    chapter.vidNode.LangDir = (string)xChapter.Attribute("lang") ?? "";
                    chapter.vidNode.online = (string)xChapter.Attribute("online") ?? "";
                    chapter.vidNode.EmbedWebPage = (bool?)xChapter.Attribute("embed") ?? false;
                    foreach ( XElement xSegment in xChapter.Elements("Segment") )
                        chapter.Segments.Add(ReadPosition(new SegmentNode(chapter), xSegment));
                    Chapters.Add(chapter);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Missing attributes default to an empty id and title, a start of 0 and an end of -1,
        /// meaning the video's end.
        /// </summary>
        private static T ReadPosition<T>(T pos, XElement element) where T : VideoPositionBase
        {
            pos.Id = (string)element.Attribute("id") ?? "";
            pos.Title = (string)element.Attribute("title") ?? "";
            pos.StartSeconds = (int?)element.Attribute("start") ?? 0;
            pos.EndSeconds = (int?)element.Attribute("end") ?? -1;
            return pos;
        }

        // every position in the tree's order: a chapter, its segments, then the next chapter
        private IEnumerable<VideoPositionBase> TreeOrder()
        {
            // For chapter A with segments a1 and a2 and chapter B without segments this yields A,
            // a1, a2, B.
            return Chapters.SelectMany(chapter => new VideoPositionBase[] { chapter }.Concat(chapter.Segments));
        }

        /// <summary>
        /// Setting the new position first and clearing the old only when it differs keeps a
        /// reselected position true without a change event.
        /// </summary>
        private void Select(VideoPositionBase pos)
        {
            pos.IsSelected = true;
            if ( m_SelectedPos != null && m_SelectedPos != pos )
                m_SelectedPos.IsSelected = false;
            m_SelectedPos = pos;
        }

        public bool SelectFirstMatchingVideoPos(string strVideoID)
        {
            // The empty check keeps an empty or null id from matching positions read without an id
            // attribute, whose Id is empty.
            VideoPositionBase pos = TreeOrder().FirstOrDefault(p => !string.IsNullOrEmpty(strVideoID) && p.Id == strVideoID);
            if ( pos == null )
                return false;
            Select(pos);
            return true;
        }

        // a saved position that no longer exists falls back to its chapter, else the first chapter
        public void SelectVideoPos(TreePosition treePos)
        {
            // With no chapters the selection is left as it was.
            if ( Chapters.Count == 0 )
                return;
            // An out-of-range chapter becomes the first chapter itself: (7, 0) selects chapter 0,
            // not its first segment.
            if ( treePos.nChapter < 0 || treePos.nChapter >= Chapters.Count )
                treePos = new TreePosition(0, -1);
            ChapterNode chapter = Chapters[treePos.nChapter];
            // A segment of -1 or past the end selects the chapter: (1, 4) on a chapter with no
            // segments selects that chapter.
            if ( treePos.nSegment >= 0 && treePos.nSegment < chapter.Segments.Count )
                Select(chapter.Segments[treePos.nSegment]);
            else
                Select(chapter);
        }

        public TreePosition GetSelectVideoPos()
        {
            // With nothing selected this is (0, 0), which SelectVideoPos turns into the first
            // chapter's first segment, or the chapter if it has none.
            if ( m_SelectedPos == null )
                return new TreePosition();
            ChapterNode chapter = m_SelectedPos.Chapter;
            // For a chapter the cast gives null, which IndexOf does not find among the segments,
            // so the segment index is -1.
            return new TreePosition(Chapters.IndexOf(chapter), chapter.Segments.IndexOf(m_SelectedPos as SegmentNode));
        }

        public VideoPositionBase GetSelectPosNode()
        {
            return m_SelectedPos;
        }

        // false when the position's video has no local file, only its web page
        public bool SeekPos(VideoPositionBase posNode, out MediaDetails details)
        {
            // posNode must not be null, since Select sets its IsSelected.
            Select(posNode);
            details = new MediaDetails(posNode);
            // A chapter without a video attribute has an empty path, so this is false while
            // details still carry its online page.
            return details.vidNode.path != "";
        }

        // selects the last segment of the current chapter that starts at or before nSeconds, or
        // the chapter itself before its first segment
        public void SeekTime(int nSeconds, out MediaDetails details)
        {
            if ( m_SelectedPos != null )
            {
                ChapterNode chapter = m_SelectedPos.Chapter;
                // With segments starting at 0, 2 and 4 seconds, 3 selects the one at 2 and 5 the
                // one at 4; the last match in list order wins.
                Select((VideoPositionBase)chapter.Segments.LastOrDefault(s => s.StartSeconds <= nSeconds) ?? chapter);
            }
            details = new MediaDetails(m_SelectedPos);
        }

        public bool SeekRelativePos(RelativePos relPos, out MediaDetails details)
        {
            VideoPositionBase pos = null;
            if ( m_SelectedPos != null )
            {
                if ( relPos == RelativePos.eNextPos )
                    pos = TreeOrder().SkipWhile(p => p != m_SelectedPos).Skip(1).FirstOrDefault();
                else
                    pos = (VideoPositionBase)m_SelectedPos.Chapter.Segments.FirstOrDefault() ?? m_SelectedPos.Chapter;
            }
            if ( pos != null )
                Select(pos);
            details = new MediaDetails(pos);
            return pos != null;
        }
    }
}
