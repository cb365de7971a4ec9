/*
 * On net48 no source generator writes ApplicationConfiguration, so this does its work for this
 * app: visual styles and the default text rendering.
 */
namespace SoldaVik
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
