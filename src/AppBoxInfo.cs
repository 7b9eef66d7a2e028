using System;
using System.Configuration;

namespace VideoBrowser
{
    /// <summary>
    /// Where the program is installed and the settings of its config file (App.config).
    /// </summary>
    public class AppBoxInfo
    {
        private static readonly AppBoxInfo s_Instance = new AppBoxInfo();

        public static AppBoxInfo GetInstance()
        {
            return s_Instance;
        }

        // the installed folder holds VideoBrowser.xml and Languages/
        public string AppInstalledContentDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
        public string AppLangDir
        {
            get { return ConfigurationManager.AppSettings["AppLangDir"]; }
        }
        public bool CanUseInternet
        {
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["CanUseInternet"]); }
        }
    }
}
