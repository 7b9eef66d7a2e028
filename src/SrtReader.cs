using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace VideoBrowser
{
    public class Caption
    {
        public TimeSpan StartTime;
        public TimeSpan EndTime;
        public List<string> Lines = new List<string>();
    }

    /// <summary>
    /// Reads the captions of a SubRip (.srt) file: numbered blocks of a
    /// "hh:mm:ss,mmm --> hh:mm:ss,mmm" line and one or more text lines, a blank line between blocks.
    /// </summary>
    public class SrtReader
    {
        private const string TimeFormat = @"hh\:mm\:ss\,fff";

        public List<Caption> Captions = new List<Caption>();

        // a null path, for a video without captions, gives none
        public void Load(string path)
        {
            Captions.Clear();
            if ( path == null )
                return;
            Caption caption = null;
            foreach ( string line in File.ReadAllLines(path) )
            {
                string[] times = line.Split(new string[] { "-->" }, StringSplitOptions.None);
                TimeSpan start, end;
                if ( times.Length == 2 &&
                    TimeSpan.TryParseExact(times[0].Trim(), TimeFormat, CultureInfo.InvariantCulture, out start) &&
                    TimeSpan.TryParseExact(times[1].Trim(), TimeFormat, CultureInfo.InvariantCulture, out end) )
                {
                    caption = new Caption { StartTime = start, EndTime = end };
                    Captions.Add(caption);
                }
                else if ( line.Trim() == "" )
                    caption = null;     // the block's number comes next, and is skipped
                else if ( caption != null )
                    caption.Lines.Add(line.Trim());
            }
        }
    }
}
