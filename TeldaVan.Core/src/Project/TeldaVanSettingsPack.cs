namespace TeldaVan.Core.Project
{
    /// <summary>
    /// The program settings as Razor templates see them, through @Settings.
    /// </summary>
    public class TeldaVanSettingsPack
    {
    }
}
