/*
 * On first use of Settings, copies user values from the previous settings version once, then
 * clears UpgradeRequired and saves.
 */
namespace QuasaRo.Import.Core.Properties
{
    public sealed partial class Settings
    {
        static Settings()
        {
            if (Default.UpgradeRequired)
            {
                Default.Upgrade();
                Default.UpgradeRequired = false;
                Default.Save();
            }
        }
    }
}
