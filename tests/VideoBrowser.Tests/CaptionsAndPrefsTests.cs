/*
 * Checks that SrtReader turns blocks into times and trimmed lines, and that AppPrefs survive a
 * Shutdown and fall back to defaults when the file is missing or damaged.
 */
using System;
using System.IO;
using PeldavelInterop;
using VideoBrowser;
using Xunit;

public class CaptionsAndPrefsTests
{
    [Fact]
    public void SrtCaptionsGiveTimesAndLinesAndNullGivesNone()
    {
        string path = Path.GetTempFileName();
        // The number lines are skipped: "1" comes before any caption and "2" after a blank line
        // has ended the previous one.
        File.WriteAllText(path, "1\n00:00:01,500 --> 00:00:03,000\nFirst\n\n2\n00:01:02,250 --> 00:01:04,000\nTwo\nlines\n");
        SrtReader reader = new SrtReader();
        reader.Load(path);
        // ReadAllLines has already read the whole file, so it can be deleted before the asserts.
        File.Delete(path);

        Assert.Equal(2, reader.Captions.Count);
        Assert.Equal(TimeSpan.FromMilliseconds(1500), reader.Captions[0].StartTime);
        Assert.Equal(TimeSpan.FromSeconds(3), reader.Captions[0].EndTime);
        Assert.Equal(new[] { "First" }, reader.Captions[0].Lines);
        Assert.Equal(new TimeSpan(0, 0, 1, 2, 250), reader.Captions[1].StartTime);
        Assert.Equal(new[] { "Two", "lines" }, reader.Captions[1].Lines);

        reader.Load(null);
        Assert.Empty(reader.Captions);
    }

    [Fact]
    public void PrefsSurviveShutdownAndAMissingOrDamagedFileGivesDefaults()
    {
        // the user's settings folder is pointed at a fresh one
        string home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);

        AppPrefs prefs = AppPrefs.GetInstance();
        Assert.Equal(800, prefs.AppFrame.Width);
        Assert.Equal(0, prefs.AppFrame.TreeWidth);
        prefs.AppFrame.TreeWidth = 2;
        prefs.GeneralSettings.Volume = 0.25;
        prefs.GeneralSettings.LastSegment = 1;
        prefs.GeneralSettings.LastTimeMS = 65400;
        // Shutdown writes the file and drops the cached instance, so the next GetInstance reads it
        // back.
        AppPrefManager.Shutdown();

        prefs = AppPrefs.GetInstance();
        Assert.Equal(2, prefs.AppFrame.TreeWidth);
        Assert.Equal(0.25, prefs.GeneralSettings.Volume);
        Assert.Equal(1, prefs.GeneralSettings.LastSegment);
        Assert.Equal(65400, prefs.GeneralSettings.LastTimeMS);

        // Clears the cached instance again so the damaged file written next is what GetInstance
        // reads; its cut-off XML fails to deserialize and gives the defaults.
        AppPrefManager.Shutdown();
        File.WriteAllText(Path.Combine(home, "VideoBrowser", "AppPrefs.xml"), "<AppPrefs><AppFrame>");
        Assert.Equal(0, AppPrefs.GetInstance().AppFrame.TreeWidth);
        Directory.Delete(home, true);
    }
}
