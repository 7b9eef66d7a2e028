/*
 * Hosts a video player beside a chapter/segment tree and keeps the tree selection, a
 * storyboard-driven media timeline, the timeline slider, the time readouts and caption lines in
 * step. Selecting a tree node resolves a local video file (or falls back to a web page or browser)
 * and either seeks the loaded timeline or builds a new one. Playback time flows back through the
 * slider into the data source, with guard flags stopping each update from re-triggering the
 * others. Window geometry, column split, volume and last position are restored from preferences on
 * startup and written back on closing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.IO;
using PeldavelCtlWPF;
using Cyrofen.Utilities;
using Microsoft.Win32;


namespace VideoBrowser
{
    /// <summary>
    /// Interaction logic for ApplicationFrame.xaml
    /// </summary>
    public partial class ApplicationFrame : BaseWindow
    {
        private const string PlayImgResource = "Resources/Play.ico";
        private const string PauseImgResource = "Resources/Pause.ico";
        /// <summary>
        /// Sentinel meaning "no web page": InternetURL holds it whenever nothing is embedded, and
        /// VideoElementMediaFailed compares against it to pick the error message.
        /// </summary>
        private const string BlankURL = "http://about:blank";

        private VideoTreeDataSource m_videoDS = new VideoTreeDataSource();
        /// <summary>
        /// Details of the position whose video is currently loaded; a new selection compares its
        /// video against this to decide between seeking within the current timeline and building a
        /// new one.
        /// </summary>
        private VideoTreeDataSource.MediaDetails m_MediaDetails;
        /// <summary>
        /// Holds at most one MediaTimeline targeting VideoElement; every Begin, Pause, Resume and
        /// Seek goes through it with VideoDock as the controlling element.
        /// </summary>
        private Storyboard m_VideoSB = new Storyboard();
        private SrtReader m_SrtReader = new SrtReader();
        /// <summary>
        /// Tree node waiting to be applied by PostedSelectItem; a newer selection overwrites it
        /// before the queued call runs, so only the latest one is applied.
        /// </summary>
        private VideoPositionBase m_PostedVideoPos = null;
        /// <summary>
        /// Stays false until OnSourceInitialized; while false, a newly loaded video is paused at
        /// its start instead of playing.
        /// </summary>
        private bool m_bWindowInited = false;
        /// <summary>
        /// Whether the next newly built timeline starts playing; the Play button sets it, and
        /// reaching the end of the last position or restoring the last session clears it.
        /// </summary>
        private bool m_bNextSelCanPlay = true;
        /// <summary>
        /// One-shot request, consumed by VideoElementMediaOpened, to restore the saved playback
        /// time once the media duration is known.
        /// </summary>
        private bool m_bInitTimelineFromPrefs = false;
        private bool m_bForcingSliderSeek = false;	//	works around an unwanted seek when timelineSlider.Value changes
        private bool m_bForcingTreeSeek = false;	//	works around an unwanted seek when a MediaTimeline.CurrentTime changes
        /// <summary>
        /// Set while a new timeline is being built so that time updates from it cannot move the
        /// tree selection.
        /// </summary>
        private bool m_bFreezeTreeSeek = false;
        private int m_nCapturedTimeLineChangeMS = -1;   // don't do anything until capturing slider ends
        private bool m_bGuardSelection = false;         // don't want nested SelectedItemChanged to mess up our business

        public static readonly DependencyProperty HasValidVideoProperty = DependencyProperty.Register("HasValidVideo", typeof(bool), typeof(ApplicationFrame), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty HasEmbeddedWebPageProperty = DependencyProperty.Register("HasEmbeddedWebPage", typeof(bool), typeof(ApplicationFrame), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty IsPointerInputCapturedProperty = DependencyProperty.Register("IsPointerInputCaptured", typeof(bool), typeof(ApplicationFrame), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty PlayButtonImageProperty = DependencyProperty.Register("PlayButtonImage", typeof(string), typeof(ApplicationFrame), new FrameworkPropertyMetadata(PlayImgResource));
        public static readonly DependencyProperty IsBufferingProperty = DependencyProperty.Register("IsBuffering", typeof(bool), typeof(ApplicationFrame), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty CanClickMediaToPlayProperty = DependencyProperty.Register("CanClickMediaToPlay", typeof(bool), typeof(ApplicationFrame), new FrameworkPropertyMetadata(true));
        public static readonly DependencyProperty InternetURLProperty = DependencyProperty.Register("InternetURL", typeof(string), typeof(ApplicationFrame), new FrameworkPropertyMetadata(BlankURL));


        public ApplicationFrame()
        {
            // The shared dictionary is merged before InitializeComponent so that XAML resource
            // lookups can find it.
            Resources.MergedDictionaries.Add( SharedResourceDictionary.SharedDictionary );
            // if we can't initialize the data source properly then we're done
            if(!m_videoDS.Initialize())
            {
                MessageBox.Show(Properties.Resources.BadXMLFile, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                // InitializeComponent still runs before Shutdown(1) on this failure path, so the
                // named elements exist even though the window is never used.
                InitializeComponent();
                System.Windows.Application.Current.Shutdown(1);
                return;
            }
            InitializeComponent();
            VideoTreeView.ItemsSource = m_videoDS.Chapters;

            AppPrefs prefs = AppPrefs.GetInstance();
            Width = prefs.AppFrame.Width;
            Height = prefs.AppFrame.Height;
            Top =  prefs.AppFrame.Y;
            Left = prefs.AppFrame.X;

            // the preference defaults are 0 so that we can tell if they've been set at all, to see if we
            // should use the defauts from the column width declarations or not
            if ( ( prefs.AppFrame.TreeWidth > 0 ) && ( prefs.AppFrame.VidWidth > 0 ) )
            {
                treeColumn.Width = new GridLength(prefs.AppFrame.TreeWidth, GridUnitType.Star );
                videoColumn.Width = new GridLength(prefs.AppFrame.VidWidth, GridUnitType.Star );
            }
            ShowHideDisclaimer();
        }

        /// <summary>
        /// Selects the first position matching strVideoID, or the last session's chapter and
        /// segment when none matches, then loads it. Click-to-play is turned off when a match is
        /// found; when the saved position is restored instead, the video stays paused and the saved
        /// time is applied once the media opens.
        /// </summary>
        public void SelectFirstMatchingVideo ( string strVideoID )
        {
            // Throws NotSupportedException when there is no data source.
            if ( m_videoDS == null )
                throw new NotSupportedException();
            
            if ( m_videoDS.SelectFirstMatchingVideoPos(strVideoID) )
            {
                CanClickMediaToPlay = false;
            }
            else
            {
                // need to set up for the last seg and not let it play...
                m_bNextSelCanPlay = false;
                AppPrefs prefs = AppPrefs.GetInstance();
                m_videoDS.SelectVideoPos( new VideoTreeDataSource.TreePosition(
                    prefs.GeneralSettings.LastChapter, prefs.GeneralSettings.LastSegment) );
                m_bInitTimelineFromPrefs = true;
            }
            // UpdateLayout is forced so the tree has built its items before the selection is
            // applied directly.
            UpdateLayout();
            VideoTreeView_SelectedItemChanged ( m_videoDS.GetSelectPosNode() );

            // A second selection of the same node is queued to run after pending UI work; since
            // the video is then already loaded, that pass only seeks to the segment start.
            if ( m_MediaDetails.Valid )
            {
                // we want to make sure that the tree has created the tree view items, so we'll set 
                // selected after that occurs...
                m_PostedVideoPos = m_MediaDetails.posNode;
                SynchronizationContext uiContext = SynchronizationContext.Current; 
                if ( uiContext != null )
                {
                    uiContext.Post( new SendOrPostCallback( delegate { PostedSelectItem(); }), null );
                }
            }
        }

        /// <summary>
        /// Applies the pending tree node once, then clears it, so extra queued calls and a null
        /// node both do nothing.
        /// </summary>
        private void PostedSelectItem()
        {
            if ( m_PostedVideoPos != null )
            {
                // this select item will be different, and will cause a seek operation on the video...
                VideoTreeView_SelectedItemChanged(m_PostedVideoPos);

            }
            m_PostedVideoPos = null;
        }
 
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AppPrefs prefs = AppPrefs.GetInstance();
            // The saved volume is applied here, and the flag set here lets later selections start
            // playing.
            VideoElement.Volume = prefs.GeneralSettings.Volume;
            m_bWindowInited = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            AppPrefs prefs = AppPrefs.GetInstance();
            prefs.AppFrame.Width = Width; 
            prefs.AppFrame.Height = Height;
            prefs.AppFrame.Y = Top;
            prefs.AppFrame.X = Left;
            prefs.GeneralSettings.Volume = VideoElement.Volume;

            VideoTreeDataSource.TreePosition pos = m_videoDS.GetSelectVideoPos();
            prefs.GeneralSettings.LastChapter = pos.nChapter;
            prefs.GeneralSettings.LastSegment = pos.nSegment;
            // The slider value is in milliseconds, and casting to int drops the fraction.
            prefs.GeneralSettings.LastTimeMS = (int)timelineSlider.Value;

            // The preference manager is shut down only after every value above has been written.
            PeldavelInterop.AppPrefManager.Shutdown();

            base.OnClosing(e);
        }
        // handle dependency properties

        public bool HasValidVideo
        {
            get { return (bool)GetValue(HasValidVideoProperty); }
            set { SetValue(HasValidVideoProperty, value); }
        }
        public bool HasEmbeddedWebPage
        {
            get { return (bool)GetValue(HasEmbeddedWebPageProperty); }
            set { SetValue(HasEmbeddedWebPageProperty, value); }
        }
        public bool IsPointerInputCaptured
        {
            get { return (bool)GetValue(IsPointerInputCapturedProperty); }
            set { SetValue(IsPointerInputCapturedProperty, value); }
        }
        public string PlayButtonImage
        {
            get { return (string)GetValue(PlayButtonImageProperty); }
            set { SetValue(PlayButtonImageProperty, value); }
        }
        public bool IsBuffering
        {
            get { return (bool)GetValue(IsBufferingProperty); }
            set { SetValue(IsBufferingProperty, value); }
        }
        public bool CanClickMediaToPlay
        {
            get { return (bool)GetValue(CanClickMediaToPlayProperty); }
            set { SetValue(CanClickMediaToPlayProperty, value); }
        }
        public string InternetURL
        {
            get { return (string)GetValue(InternetURLProperty); }
            set { SetValue(InternetURLProperty, value); }
        }

        // handle timeline and control events
        private void TreeSeek(int nSeconds)
        {
            // Ignored while a new timeline is being set up in the tree-selection handler.
            if (m_bFreezeTreeSeek)
                return;
            // While this flag is set, both SelectedItemChanged handlers ignore the tree selection
            // changes that SeekTime may cause.
            m_bForcingTreeSeek = true;
            m_videoDS.SeekTime(nSeconds, out m_MediaDetails);
            // when we seek due to a user picking a point on the bar, we want to make sure that the
            // tree is updated to that point as well...
            if ( IsPointerInputCaptured && m_MediaDetails.Valid )
            {
                // Segment bounds are in seconds and the slider is in milliseconds. A segment from
                // 30 to 75 seconds highlights 30000 to 75000, and a negative end means the segment
                // runs to the slider's Maximum.
                if ( m_MediaDetails.posNode.StartSeconds >= 0 )
                    timelineSlider.SelectionStart = (m_MediaDetails.posNode.StartSeconds)*1000;
                if ( m_MediaDetails.posNode.EndSeconds >= 0 )
                    timelineSlider.SelectionEnd = (m_MediaDetails.posNode.EndSeconds)*1000;
                else
                    timelineSlider.SelectionEnd = timelineSlider.Maximum;
            }
            m_bForcingTreeSeek = false;
        }

        /// <summary>
        /// Moves the slider to the playback position without seeking the storyboard back to that
        /// same position, because timelineSlider_ValueChanged skips its seek while
        /// m_bForcingSliderSeek is set.
        /// </summary>
        private void SliderSeek(double dMilliSeconds)
        {
            m_bForcingSliderSeek = true;
            timelineSlider.Value = dMilliSeconds;

            // Outside a drag, the selection range shows played progress from 0 up to the current
            // position.
            if ( !IsPointerInputCaptured )
            {
                timelineSlider.SelectionStart = 0;
                timelineSlider.SelectionEnd = dMilliSeconds;
            }
            m_bForcingSliderSeek = false;
        }

        /// <summary>
        /// Shows mm:ss, adding an hours prefix when needed. For example, 3725000 ms is 1 h 2 m 5 s
        /// and shows "01:02:05", while 125000 ms shows "02:05". It then refreshes the captions for
        /// the same time.
        /// </summary>
        private void SetCurrTime ( TimeSpan ts )
        {
            string tstr = string.Format("{0:D2}:{1:D2}", ts.Minutes, ts.Seconds);
            if ( ts.Hours > 0 )
                tstr = string.Format("{0:D2}:", ts.Hours) + tstr;
            CurrTime.Text = tstr;

            UpdateCaptionText( ts );
        }
        private void timelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Every slider change, whether it comes from a drag, playback or code, ends in
            // TreeSeek.
            int nNewValMS = (int)e.NewValue;
            if (IsPointerInputCaptured) // wait until we finish changing it
            {
                // During a drag, only the readout and captions follow the thumb, and the last
                // value is kept for the single seek made when capture is lost.
                m_nCapturedTimeLineChangeMS = nNewValMS;
                SetCurrTime(TimeSpan.FromMilliseconds(m_nCapturedTimeLineChangeMS));
            }
            else    // slider changed outside of the slider range changes
            {
                m_nCapturedTimeLineChangeMS = -1;   // freed up the slider, we're not changing it now
                if (!m_bForcingSliderSeek) // Ignore User Seeks (and when they're changing the seek bar)
                {
                    m_VideoSB.Seek( VideoDock, TimeSpan.FromMilliseconds(nNewValMS), TimeSeekOrigin.BeginTime);
                }
            }
            // Integer division truncates, so 75999 ms becomes second 75.
            TreeSeek(nNewValMS / 1000);
        }

        /// <summary>
        /// Shows the first caption whose inclusive start to end range contains the time, with at
        /// most two lines; extra lines are dropped.
        /// </summary>
        private void UpdateCaptionText(TimeSpan time)
        {
            CaptionLine1.Text = "";
            CaptionLine2.Text = "";
            // Time zero shows no caption, even if a caption starts at zero.
            if(time == TimeSpan.Zero)
                return;
            foreach ( Caption cap in m_SrtReader.Captions )
            {
                if ( ( time >= cap.StartTime ) && ( time <= cap.EndTime ) )
                {
                    if ( cap.Lines.Count > 0 )
                    {
                        CaptionLine1.Text = cap.Lines[0];
                        if ( cap.Lines.Count > 1 )
                        {
                            CaptionLine2.Text = cap.Lines[1];
                        }
                    }
                    break;
                }
            }

        }

        private void VideoElementMediaOpened(object sender, RoutedEventArgs e)
        {
            // The slider works in milliseconds across the whole media duration, which is known
            // only once the media has opened.
            timelineSlider.Maximum = VideoElement.NaturalDuration.TimeSpan.TotalMilliseconds;
            timelineSlider.SelectionStart = 0;
            timelineSlider.SelectionEnd = 0;
            if ( m_bInitTimelineFromPrefs )
            {
                m_bInitTimelineFromPrefs = false;
                AppPrefs prefs = AppPrefs.GetInstance();
                // The saved time is used only if it lies strictly between 0 and the duration.
                // Setting Value goes through timelineSlider_ValueChanged, which seeks the
                // storyboard there.
                if ( ( prefs.GeneralSettings.LastTimeMS > 0 ) && ( prefs.GeneralSettings.LastTimeMS < timelineSlider.Maximum ) )
                    timelineSlider.Value = prefs.GeneralSettings.LastTimeMS;
            }

            TimeSpan tsMaxTime = VideoElement.NaturalDuration.TimeSpan;
            string tstrMaxTime = string.Format("{0:D2}:{1:D2}", tsMaxTime.Minutes, tsMaxTime.Seconds);
            if ( tsMaxTime.Hours > 0 )
                tstrMaxTime = string.Format("{0:D2}:", tsMaxTime.Hours) + tstrMaxTime;
            MaxTime.Text = tstrMaxTime;
        }

        private void VideoElementBufferingChanged(object sender, RoutedEventArgs e)
        {
            IsBuffering = VideoElement.IsBuffering;
        }

        /// <summary>
        /// Driven by CurrentTimeInvalidated of the current MediaTimeline. It is skipped during a
        /// drag, so the thumb is not pulled away from the pointer, and while a tree selection is
        /// being processed.
        /// </summary>
        private void VideoElementTimeChanged(object sender, EventArgs e)
        {
            if ( IsPointerInputCaptured || m_bGuardSelection)   // let the slider or the selection changes take control 
                return;
            SliderSeek(VideoElement.Position.TotalMilliseconds);
            
            // move caption to time within video
            SetCurrTime(VideoElement.Position);
        }

        private void VideoElementMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the video toggles playback only while CanClickMediaToPlay is true;
            // PlayButtonClicked clears that flag, so this works to start playback but not
            // afterwards.
            if (CanClickMediaToPlay)
            {
                PlayButtonClicked(sender, e);
            }
        }
        /// <summary>
        /// Moves the data source on to the next position. When there is none, it goes back to the
        /// first position in the chapter, restores the Play image and re-enables click-to-play, and
        /// the next loaded video does not start on its own.
        /// </summary>
        private void VideoElementMediaEnded(object sender, RoutedEventArgs e)
        {
            VideoElement.Stop();

            VideoTreeDataSource.MediaDetails oNextMed;
            if (!m_videoDS.SeekRelativePos(VideoTreeDataSource.RelativePos.eNextPos, out oNextMed))
            {
                m_videoDS.SeekRelativePos(VideoTreeDataSource.RelativePos.ePosFirstInChapter, out oNextMed);
                PlayButtonImage = PlayImgResource;
                CanClickMediaToPlay = true;
                m_bNextSelCanPlay = false;
            }
        }

        private void VideoElementMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // if the video is valid, this is the first that we've heard that it wasn't -- inform user
            if (!HasValidVideo)
                return;

            VideoElement.Stop();
            HasValidVideo = false;

            string strMessage;

            // A non-blank InternetURL means a web page is in use, so the failure is reported as
            // missing internet access.
            if ( InternetURL != BlankURL )
                strMessage = Properties.Resources.InternetRequired;
            else
                strMessage = Properties.Resources.BadXMLFile;

            MessageBox.Show(strMessage, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        /// <summary>
        /// Chooses among three actions: at or past the natural duration it restarts the timeline
        /// from the beginning, when paused it resumes, and otherwise it pauses. The play image is
        /// set to match each case.
        /// </summary>
        private void PlayButtonClicked(object sender, RoutedEventArgs e)
        {
            CanClickMediaToPlay = false;
            // After the user presses Play, later newly loaded videos start playing on their own.
            m_bNextSelCanPlay = true;
            if( VideoElement.NaturalDuration.HasTimeSpan &&
                m_VideoSB.GetCurrentTime(VideoDock) >= VideoElement.NaturalDuration.TimeSpan)
            {
                // Begin with isControllable true keeps the storyboard controllable, so later
                // Pause, Resume and Seek calls still work.
                m_VideoSB.Begin(VideoDock, true);
                PlayButtonImage = PauseImgResource;
            }
            else if (m_VideoSB.GetIsPaused(VideoDock))
            {
                m_VideoSB.Resume(VideoDock);
                PlayButtonImage = PauseImgResource;
            }
            else
            {
                m_VideoSB.Pause(VideoDock);
                PlayButtonImage = PlayImgResource;
            }
        }
        private void VolButton_Click(object sender, RoutedEventArgs e)
        {
            // Focus moves to the volume slider so keyboard input, including Escape, reaches the
            // popup.
            VolPopup.IsOpen = true; VolSlider.Focus();
        }

        private void VolPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) VolPopup.IsOpen = false;
        }

        //  Mouse/Stylus capture on the slider defers seeking until the capture ends.
        private void timelineSlider_GotMouseCapture(object sender, MouseEventArgs e)
        {
            IsPointerInputCaptured = true;
        }

        private void timelineSlider_GotStylusCapture(object sender, StylusEventArgs e)
        {
            IsPointerInputCaptured = true;
        }

        /// <summary>
        /// Ends a drag by making one seek to the last millisecond recorded during capture, with -1
        /// meaning no value was recorded. A paused video is then resumed, so dragging also starts
        /// playback.
        /// </summary>
        private void timelineSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            IsPointerInputCaptured = false;
            if ( m_nCapturedTimeLineChangeMS >= 0 )
                m_VideoSB.Seek( VideoDock, 
                    TimeSpan.FromMilliseconds( m_nCapturedTimeLineChangeMS ), TimeSeekOrigin.BeginTime );
            m_nCapturedTimeLineChangeMS = -1;
            CanClickMediaToPlay = false;
            if (m_VideoSB.GetIsPaused(VideoDock))
            {
                m_VideoSB.Resume(VideoDock);
                PlayButtonImage = PauseImgResource;
            }
        }

        private void timelineSlider_LostStylusCapture(object sender, StylusEventArgs e)
        {
            IsPointerInputCaptured = false;
            // The stylus path keeps the same rules as the mouse path: one deferred seek to the
            // exact millisecond, then resume.
            if ( m_nCapturedTimeLineChangeMS >= 0 )
                m_VideoSB.Seek( VideoDock, 
                    TimeSpan.FromMilliseconds( m_nCapturedTimeLineChangeMS ), TimeSeekOrigin.BeginTime );
            m_nCapturedTimeLineChangeMS = -1;
            CanClickMediaToPlay = false;
            if (m_VideoSB.GetIsPaused(VideoDock))
            {
                m_VideoSB.Resume(VideoDock);
                PlayButtonImage = PauseImgResource;
            }
        }

        // handle tree events
        private void VideoTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (m_bGuardSelection || m_bForcingTreeSeek)
                return;
            m_PostedVideoPos = e.NewValue as VideoPositionBase;
            if ( m_PostedVideoPos != null)
            {
                SynchronizationContext uiContext = SynchronizationContext.Current; 
                if ( uiContext != null )
                {
                    // select later, once the tree has finished processing the change
                    uiContext.Post(delegate(object state) { PostedSelectItem();}, null );
                }
                else
                {
                    // Without a synchronization context, the selection is applied immediately.
                    PostedSelectItem();
                }
            }
        }

        /// <summary>
        /// Loads or seeks to the video for a tree node. If the same video is already loaded, it
        /// only seeks to the node's start. A local file gets a freshly built timeline. Otherwise it
        /// falls back to web handling and tears the timeline down. m_bGuardSelection blocks
        /// re-entry and time-driven slider updates for the duration.
        /// </summary>
        private void VideoTreeView_SelectedItemChanged ( VideoPositionBase posNode )
        {
            // Nothing happens during a slider drag or a data-source-driven seek, so the tree
            // cannot fight the user or the timeline.
            if ( m_bGuardSelection || (posNode == null) || IsPointerInputCaptured || m_bForcingTreeSeek )
                return;
            m_bGuardSelection = true;
      
            string strLocalVideoPath = "";
            bool bHasVideo;
            VideoTreeDataSource.MediaDetails details;
            // SeekPos reports whether the node has a video entry and fills details for it.
            bHasVideo = m_videoDS.SeekPos(posNode, out details);
            // is this the same video we're playing, don't change timelines!
            if ( bHasVideo )
            {
                if ( HasValidVideo && ( m_VideoSB.Children.Count > 0 ) &&
                    details.vidNode.SameVideo( m_MediaDetails.vidNode ) )
                {
                    bHasVideo = HasValidVideo;
                    if ( HasValidVideo )
                    {
                        m_VideoSB.Seek ( VideoDock, TimeSpan.FromSeconds( details.posNode.StartSeconds ), TimeSeekOrigin.BeginTime );
                    }
                }
                else
                {
                    // A different video needs its file located: first the installed content
                    // folder, then the registry-configured one.
                    bHasVideo = GetLocalVideoInfo(details, out strLocalVideoPath);
                }
            }
            if (!bHasVideo)
            {
                // No playable local file: SetInternetVideoInfo may embed or open a web page, and
                // the current details are kept even though no video is loaded.
                SetInternetVideoInfo(details); 
                m_MediaDetails = details;
                HasValidVideo = false;
                if ( m_VideoSB.Children.Count > 0 )
                {
                    MediaTimeline mediaTimeline = m_VideoSB.Children[0] as MediaTimeline;
                    if ( mediaTimeline != null )
                        mediaTimeline.CurrentTimeInvalidated -= VideoElementTimeChanged;
                }
                m_VideoSB.Stop(VideoDock);
                VideoElement.Stop();
                m_VideoSB.Children.Clear();
                m_bGuardSelection = false; 
                return;
            }
            else if (strLocalVideoPath != "")
            {
                HasValidVideo = true;
                InternetURL = BlankURL;
                HasEmbeddedWebPage = false;
                    
                //  Reset the media because we want to handle the MediaOpened event.
                m_bFreezeTreeSeek = true;   // don't want the tree to drive anything...
                try
                {
                    // A new MediaTimeline is built each time so that MediaOpened fires for the new
                    // source and resets the slider range.
                    MediaTimeline mediaTimeline = new MediaTimeline(new Uri(strLocalVideoPath));
                    Storyboard.SetTarget(mediaTimeline, VideoElement);
                    mediaTimeline.CurrentTimeInvalidated += VideoElementTimeChanged;
                    m_VideoSB.Children.Clear();
                    m_VideoSB.Children.Add(mediaTimeline);
                    m_VideoSB.Begin(VideoDock, true);
                    // The video stays paused at its start before the window has a source or when
                    // autoplay is off; otherwise the Play button shows Pause and click-to-play is
                    // disabled.
                    if( !m_bWindowInited || !m_bNextSelCanPlay)    // pause at the beginning of the video until user presses 'Play'
                    {
                        m_VideoSB.Pause(VideoDock);
                    }
                    else
                    {
                        CanClickMediaToPlay = false;
                        PlayButtonImage = PauseImgResource;
                    }
                    // and seek to the range selected in the tree
                    if ( details.posNode.StartSeconds > 0 )
                        m_VideoSB.Seek( VideoDock, TimeSpan.FromSeconds(details.posNode.StartSeconds), TimeSeekOrigin.BeginTime);
                    m_MediaDetails = details;
                    // set up captions from the video's .srt file
                    m_SrtReader = new SrtReader();
                    m_SrtReader.Load( GetVideoSRTLangPath(strLocalVideoPath));
                }
                catch(Exception)
                {
                    //should never happen
                    HasValidVideo = false;
                }
                m_bFreezeTreeSeek = false;
            }
            m_bGuardSelection = false;
            
        }
        /// <summary>
        /// Builds &lt;installed content dir&gt;/Languages/&lt;language&gt;/Videos. An empty
        /// override uses the application's language folder, and any exception yields an empty
        /// string.
        /// </summary>
        public string GetInstalledVideoLangPath(string strOverRideLang)
        {
            if(strOverRideLang == "" )
                strOverRideLang = AppBoxInfo.GetInstance().AppLangDir;
            string dirPath = "";
            try
            {
                string  strVidDir = AppBoxInfo.GetInstance().AppInstalledContentDir;
                strVidDir = Path.Combine(strVidDir, "Languages");
                strVidDir = Path.Combine(strVidDir, strOverRideLang);
                dirPath = Path.Combine(strVidDir, "Videos");
            }
            catch (Exception)
            {
            }
            return dirPath;
        }

        /// <summary>
        /// Same layout as GetInstalledVideoLangPath, but rooted at the "Path" value of a
        /// machine-wide registry key. If the key is missing, OpenSubKey returns null, the GetValue
        /// call throws, and the catch returns an empty string.
        /// </summary>
        public string GetCorporateContentVideoLangPath(string strOverRideLang)
        {
            if(strOverRideLang == "" )
                strOverRideLang = AppBoxInfo.GetInstance().AppLangDir;
            string dirPath = "";
            try
            {
                string strRegKey = "SOFTWARE\\Cyrofen\\Media\\Cyrofen Content";
                string strVidDir;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strRegKey))
                    strVidDir = (string)key.GetValue("Path");
                strVidDir = Path.Combine(strVidDir, "Languages");
                strVidDir = Path.Combine(strVidDir, strOverRideLang);
                dirPath = Path.Combine(strVidDir, "Videos");
            }
            catch (Exception)
            {
            }
            return dirPath;
        }

        /// <summary>
        /// Climbs three folders from the video file, so .../Languages/&lt;lang&gt;/Videos/clip.wmv
        /// gives .../Languages. It then looks for clip.srt under the application's language Videos
        /// folder, which can differ from the folder the video came from. Returns null when the file
        /// doesn't exist or the path can't be built.
        /// </summary>
        public string GetVideoSRTLangPath(string videoPath)
        {
            try
            {
                string strVidDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(videoPath)));
                strVidDir = Path.Combine(strVidDir, AppBoxInfo.GetInstance().AppLangDir);
                strVidDir = Path.Combine(strVidDir, "Videos");
                strVidDir = Path.Combine(strVidDir, Path.GetFileNameWithoutExtension(videoPath) + ".srt");
                if ( File.Exists(strVidDir) )
                {
                    return strVidDir;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Tries the installed content folder, then the registry content folder, each under the
        /// node's language folder. On success the out path holds the existing file; on a miss it is
        /// empty and the result is false.
        /// </summary>
        private bool GetLocalVideoInfo(VideoTreeDataSource.MediaDetails details, out string strLocalVideoPath)
        {
            strLocalVideoPath = "";
            if (details.vidNode == null)
                return false;
            strLocalVideoPath = Path.Combine(GetInstalledVideoLangPath(details.vidNode.LangDir), details.vidNode.path);
            if ( File.Exists(strLocalVideoPath) )
                return true;
            strLocalVideoPath = Path.Combine(GetCorporateContentVideoLangPath(details.vidNode.LangDir), details.vidNode.path);
            if ( File.Exists(strLocalVideoPath) )
                return true;
            strLocalVideoPath = "";
            return false;
        }

        /// <summary>
        /// Resets to no web page, then, if the node has a video entry, internet use is allowed and
        /// a connection is reported, either embeds its online page or opens it in the system's
        /// default handler. It returns false on every path, so the caller always tears down the
        /// timeline.
        /// </summary>
        private bool SetInternetVideoInfo(VideoTreeDataSource.MediaDetails details)
        {
            InternetURL = BlankURL;
            HasEmbeddedWebPage = false;
            if (details.vidNode == null)
                return false;   // there is no video to find
            if(!AppBoxInfo.GetInstance().CanUseInternet)
                return false; // there isn't a valid web site
            uint dwFlags = 0; // dont' need this
            // The WinINet connected-state check runs before any page is shown; when offline, the
            // user is told and nothing is opened.
            bool bConnected = NativeMethods.InternetGetConnectedState(ref dwFlags,0 );
            if(!bConnected)
            {
                //Can't connect to Internet 
                MessageBox.Show(this, Properties.Resources.InternetRequired, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            try
            {
                if ( details.vidNode.EmbedWebPage )
                {
                    InternetURL = details.vidNode.online;
                    HasEmbeddedWebPage = true;
                }
                else
                {
                    InternetURL = BlankURL;
                    HasEmbeddedWebPage = false;
                    System.Diagnostics.Process.Start(details.vidNode.online);
                }
            }
            catch(Exception)
            {
                // don't expect this to happen
            }
            return false;
        }

        /// <summary>
        /// A failed navigation in the embedded frame falls back to no web page. Marking the event
        /// handled stops the exception from propagating further.
        /// </summary>
        private void Frame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            InternetURL = BlankURL;
            HasEmbeddedWebPage = false;
            MessageBox.Show(Properties.Resources.BadXMLFile, Properties.Resources.AppName, 
                MessageBoxButton.OK, MessageBoxImage.Hand);
            e.Handled = true;
        }	
        private void OnFlipStateChanged(object sender, EventArgs e)
        {
            ShowHideColumns();
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link opens in the system's default handler rather than in the embedded frame.
            System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) );
            e.Handled = true;
        }
        /// <summary>
        /// The disclaimer area is shown only when the data source has a disclaimer node with
        /// non-empty text; otherwise it is collapsed.
        /// </summary>
        private void ShowHideDisclaimer()
        {
            if ( m_videoDS.disclaNode != null )
            {
                aDisclaimer.Text = m_videoDS.disclaNode.text;
                if ( aDisclaimer.Text != "" )
                {
                    dockDisclaimer.Visibility = Visibility.Visible;
                    return;
                }
            }
            dockDisclaimer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Expanded restores the saved star widths for both columns. Collapsed first saves the
        /// current star values, but only while the window is visible, then animates the tree column
        /// to 0 while the video column keeps its current width.
        /// </summary>
        private void ShowHideColumns()
        {
            AppPrefs prefs = AppPrefs.GetInstance();
            if ( flipGrip.FlipState == FlipStates.fStateExpanded )
            {  // show the tree
                AnimateTreeColumnWidth( new GridLength(prefs.AppFrame.TreeWidth, GridUnitType.Star ),
                    new GridLength(prefs.AppFrame.VidWidth, GridUnitType.Star ) );

            }
            else
            {   // hide the tree
                if ( Visibility == Visibility.Visible )
                {
                    prefs.AppFrame.TreeWidth = treeColumn.Width.Value;
                    prefs.AppFrame.VidWidth = videoColumn.Width.Value;
                }
                AnimateTreeColumnWidth( new GridLength(0, GridUnitType.Star ),
                    videoColumn.Width );
            }
        }

        public void HideVideoTree()
        {
            flipGrip.FlipState = FlipStates.fStateCollapsed;
        }
        /// <summary>
        /// Animates both columns over 500 ms, easing out, starting from their current pixel widths
        /// used as star values so the proportions start where they are.
        /// </summary>
        private void AnimateTreeColumnWidth( GridLength treeToLength, GridLength videoAreaToLength )
        {
            GridLengthAnimation animation = new GridLengthAnimation();
            animation.From = new GridLength( Math.Max( treeColumn.ActualWidth, 0 ), GridUnitType.Star );
            animation.To = treeToLength;
            animation.Duration = new Duration( new TimeSpan( 0, 0, 0, 0, 500 ) );
            animation.AccelerationRatio = 0.0;
            animation.DecelerationRatio = 1.0;
            // FillBehavior.Stop lets the animated value drop away once the animation finishes; the
            // Completed handler then clears both animations and writes the final widths as local
            // values.
            animation.FillBehavior = FillBehavior.Stop;
            // If the animation isn't stopped, the new value of the star
            // height breaks.
            animation.Completed += ( object sender, EventArgs e ) =>
            {
                treeColumn.BeginAnimation( ColumnDefinition.WidthProperty, null );
                videoColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
                treeColumn.Width = treeToLength;
                videoColumn.Width = videoAreaToLength;
            };
            treeColumn.BeginAnimation( ColumnDefinition.WidthProperty, animation );

            // The video column's animation has no Completed handler; the tree animation's handler
            // sets both columns' final widths.
            GridLengthAnimation videoAreaAnimation = new GridLengthAnimation();
            videoAreaAnimation.From = new GridLength( videoColumn.ActualWidth, GridUnitType.Star );
            videoAreaAnimation.To = videoAreaToLength;
            videoAreaAnimation.AccelerationRatio = 0.0;
            videoAreaAnimation.DecelerationRatio = 1.0;
            videoAreaAnimation.FillBehavior = FillBehavior.Stop;
            videoAreaAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
            videoColumn.BeginAnimation(ColumnDefinition.WidthProperty, videoAreaAnimation);
        }

        // Removes the GridLength animation from the two columns and sets the current values
        // manually.
        private void AnimateColumnWidthCompleted( object sender, EventArgs e )
        {
            treeColumn.BeginAnimation( ColumnDefinition.WidthProperty, null );
            videoColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
            treeColumn.Width = new GridLength(Math.Max(treeColumn.ActualWidth, 0), GridUnitType.Star);
            videoColumn.Width = new GridLength(Math.Max(videoColumn.ActualWidth, 0), GridUnitType.Star );
        }

        private void SplitterMouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
            flipGrip.Flip();
            // The drag is cancelled so the double-click toggles the tree without also moving the
            // splitter.
            splitter.CancelDrag();
        }

        private void SplitterDragCompleted( object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e )
        {
            // A drag with no horizontal movement changes nothing and leaves the saved widths
            // alone.
            if ( e.HorizontalChange == 0 )
                return;
            AppPrefs prefs = AppPrefs.GetInstance();
            // update the preferences to reflect users preferred tree-video spit if possible
            prefs.AppFrame.TreeWidth = treeColumn.Width.Value;
            prefs.AppFrame.VidWidth = videoColumn.Width.Value;
            // adjuster the flipgrip direction appropriately
            if( treeColumn.Width.Value == 0 && flipGrip.FlipState == FlipStates.fStateExpanded )
            {
                flipGrip.Flip();
            }
            else if ( treeColumn.Width.Value > 0 && flipGrip.FlipState == FlipStates.fStateCollapsed )
            {
                flipGrip.Flip();
            }
        }
    }
}
