/*
 * Supplies the two fixed case-sensitivity choices for a selector. Each choice has a short label
 * and a full label built from that label plus a localized text.
 */
namespace RenbeRia.Models
{
    using System.Collections.Generic;
    using ModPlusAPI;

    internal class IgnoreCaseVariant
    {
        /// <summary>
        /// The constructor is private, so these two entries are the only instances. Their localized
        /// text is looked up once, when this list is built.
        /// </summary>
        public static IReadOnlyList<IgnoreCaseVariant> Variants { get; } =
        [
            new IgnoreCaseVariant(false, "Aa", "ic1"),
            new IgnoreCaseVariant(true, "aa", "ic2"),
        ];

        private IgnoreCaseVariant(bool ignoreCase, string shortName, string langKey)
        {
            IgnoreCase = ignoreCase;
            ShortName = shortName;
            FullName = shortName + " – " + Language.GetItem("RevitDlls", langKey);
        }

        public bool IgnoreCase { get; }

        public string ShortName { get; }

        public string FullName { get; }
    }
}
