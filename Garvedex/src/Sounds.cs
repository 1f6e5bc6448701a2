using System.Media;

namespace Garvedex;

// The shutter click for a photo: the Windows navigation sound, or the system's own sound when it
// is missing.
public static class Sounds
{
    public static void Shutter()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Windows Navigation Start.wav");
        try
        {
            // SoundPlayer.Play plays on another thread, so the click does not hold up the capture.
            if (File.Exists(file)) new SoundPlayer(file).Play();
            else SystemSounds.Asterisk.Play();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException)
        {
            // The file can still fail to load after the existence check, so the system sound
            // stands in.
            SystemSounds.Asterisk.Play();
        }
    }
}
