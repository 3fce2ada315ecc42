/*
 * Gives the current user's local application data folder as the root for per-user paths.
 */
namespace ZENTATIA_MANAGEMENT.Services
{
    /// <summary>Folder data per pengguna (LocalApplicationData).</summary>
    internal static class AppDataPaths
    {
        public static string Root => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
