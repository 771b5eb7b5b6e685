/*
 * Holds a single compile-time flag for poster debugging, set off.
 */
namespace moveposters
{
    internal static class PosterDebug
    {
        public const bool Enabled = false;
    }
}
