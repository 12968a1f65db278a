// Stands in for the game's sound-preset library (SoundChanger): the 3D audio settings type the plug-in names in an alias.
namespace SoundChanger
{
    public class Audio3D
    {
    }
}
