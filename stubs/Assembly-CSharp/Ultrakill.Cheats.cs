// Stand-in for the game's own classes (Assembly-CSharp): the ULTRAKILL.Cheats namespace.
namespace ULTRAKILL.Cheats
{
    public class BlindEnemies
    {
        public static bool Blind;
    }

    public class EnemiesHateEnemies
    {
        public static bool Active;
    }

    public class EnemyIgnorePlayer
    {
        public static bool Active;
    }

    public class InvincibleEnemies
    {
        public static bool Enabled;
    }
}
