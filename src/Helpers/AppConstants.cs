using System.Collections.Generic;

namespace SyveRio.Helpers
{
    public static class AppConstants
    {
        /// <summary>
        /// Category key to its Arabic name. The first entry is every page's default selection, and
        /// the keys are the ones the subscription dialog checks.
        /// </summary>
        public static Dictionary<string, string> Categories { get; } = new Dictionary<string, string>
        {
            { "scientific_1", "العلمي - الفصل الأول" },
            { "literary_1", "الأدبي - الفصل الأول" },
            { "scientific_2", "العلمي - الفصل الثاني" },
            { "literary_2", "الأدبي - الفصل الثاني" }
        };
    }
}
