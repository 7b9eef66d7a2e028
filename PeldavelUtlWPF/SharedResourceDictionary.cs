using System;
using System.Windows;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// The library's resources, such as the look of FlipGrip, loaded once and shared by every
    /// window that merges them.
    /// </summary>
    public static class SharedResourceDictionary
    {
        private static ResourceDictionary s_SharedDictionary;

        public static ResourceDictionary SharedDictionary
        {
            get
            {
                if ( s_SharedDictionary == null )
                    s_SharedDictionary = new ResourceDictionary { Source = new Uri("pack://application:,,,/PeldavelUtlWPF;component/SharedResources.xaml") };
                return s_SharedDictionary;
            }
        }
    }
}
