using System;
using System.IO;
using System.Xml.Serialization;

namespace VideoBrowser
{
    /// <summary>
    /// The user's preferences, read from the user's own settings file on first use and written
    /// back by PeldavelInterop.AppPrefManager.Shutdown. A missing or damaged file gives the defaults.
    /// </summary>
    public class AppPrefs
    {
        public class AppFramePrefs
        {
            public double Width = 800;
            public double Height = 600;
            public double X = 100;
            public double Y = 100;
            // 0 until the user has chosen a split: the window's column declarations apply
            public double TreeWidth;
            public double VidWidth;
        }

        public class GeneralPrefs
        {
            public double Volume = 0.5;
            public int LastChapter;
            public int LastSegment;
            public int LastTimeMS;
        }

        public AppFramePrefs AppFrame = new AppFramePrefs();
        public GeneralPrefs GeneralSettings = new GeneralPrefs();

        private static AppPrefs s_Instance;

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoBrowser", "AppPrefs.xml"); }
        }

        public static AppPrefs GetInstance()
        {
            if ( s_Instance == null )
            {
                try
                {
                    using ( FileStream stream = File.OpenRead(FilePath) )
                        s_Instance = (AppPrefs)new XmlSerializer(typeof(AppPrefs)).Deserialize(stream);
                }
                catch (Exception)
                {
                    s_Instance = new AppPrefs();
                }
            }
            return s_Instance;
        }

        // writes the preferences in use, if any, and lets the next GetInstance read them anew
        internal static void Save()
        {
            if ( s_Instance == null )
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using ( FileStream stream = File.Create(FilePath) )
                new XmlSerializer(typeof(AppPrefs)).Serialize(stream, s_Instance);
            s_Instance = null;
        }
    }
}

namespace PeldavelInterop
{
    public static class AppPrefManager
    {
        public static void Shutdown()
        {
            VideoBrowser.AppPrefs.Save();
        }
    }
}
