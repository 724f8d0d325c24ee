/*
 * Holds the default backend port number, stored as a string.
 */
namespace GalvoGarritixDLL.Utils
{
    public static class Globals
    {
        public static readonly string PORT = "51778";
    }
}
