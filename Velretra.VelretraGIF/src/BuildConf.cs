/*
 * Build-time switch; this build is not the Teams variant.
 */
namespace Velretra.VelretraGIF
{
    internal static class BuildConf
    {
        public static bool IsTeams => false;
    }
}
