/*
 * Declares the three accent theme values: Navy, Teal and Dark.
 */
namespace EvtaTec.RecorderPlayer.Views
{
    public enum AccentTheme
    {
        Navy,
        Teal,
        Dark
    }
}
