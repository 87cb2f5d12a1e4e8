/*
 * Holds integer counters about cached data: reload counts for several caches, the number of
 * application cache instances, and the current and maximum entry counts of the system format
 * cache.
 */
namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class ApplicationInstanceCacheStats
    {
        public int NoOfMediaAnalyzerReloads { get; set; }
        public int NoOfMediaConverterReloads { get; set; }
        public int NoOfMediaStorageReloads { get; set; }
        public int NoOfTypeRegistrationReloads { get; set; }
        public int NoOfOriginalFormatReloads { get; set; }
        public int NoOfApplicationCacheInstances { get; set; }
        public int NoOfGlobalRoleHelperReloads { get; set; }
        public int SystemFormatCacheCount { get; set; }
        public int SystemFormatCacheMaxCount { get; set; }
    }
}
