/*
 * Holds the groups used during calendar import: category groups plus the default group set most
 * recently through SetDefaultGroup, and resolves an appointment's comma-separated category string
 * to one of them. The importer fills the list with category groups, calls SetDefaultGroup once per
 * calendar, then GetGroup once per appointment; GetGroup requires SetDefaultGroup to have run
 * first. MapOutlookColorToColor converts Outlook's numeric category colour into a colour value for
 * a group.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        //Microsoft Outlook group which will be set as default in ManicTime
        private Group defaultGroup;

        public Group DefaultGroup => this.defaultGroup;

        /// <summary>
        /// Removes the previous default if it is in the list, then appends the new one, so only the
        /// latest default set here remains. On the first call the field is null, and nothing is
        /// removed unless a null entry was added.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(this.defaultGroup))
            {
                this.Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            this.Add(this.defaultGroup);
        }

        /// <summary>
        /// Maps indexes 0 through 25 to fixed RGB values through ColorHelper, and any other value
        /// throws ArgumentOutOfRangeException. Indexes 10 and 11 yield the same colour.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor) =>
            // MS Outlook CalendarColor enums are defined here:
            // https://docs.microsoft.com/en-us/dotnet/api/microsoft.office.interop.outlook.calendarcolor
            // https://docs.microsoft.com/en-us/office/vba/api/outlook.calendarcolor
            // However, sometimes other numbers are used too!
            // https://stackoverflow.com/questions/9846039/why-some-outlook-mailitem-have-colorcategories-values-that-are-not-defined-in-m
            outlookColor switch
            {
                // olCalBlue
                0 => ColorHelper.RgbValuesToColor(0x40, 0x54, 0xff), // Persian Blue 1, Ultramarine(Crayola)
                // olCalGreen
                1 => ColorHelper.RgbValuesToColor(0x40, 0xff, 0x40), // Lime Green, Bright Green
                // olCalPink
                2 => ColorHelper.RgbValuesToColor(0xff, 0x40, 0x80), // Rose, French Pink
                // olCalYellow
                3 => ColorHelper.RgbValuesToColor(0xff, 0xff, 0x40), // Yellow
                // Unknown? Blue:
                // https://stackoverflow.com/questions/19382095/hex-code-for-light-blue
                4 => ColorHelper.RgbValuesToColor(0xc2, 0xdb, 0xfe),
                // Unknown? Orange:
                5 => ColorHelper.RgbValuesToColor(0xff, 0x90, 0x00),
                // Unknown? Vivid Violet(HTML / CSS):
                6 => ColorHelper.RgbValuesToColor(0xc0, 0x00, 0xff),
                // Unknown? Red:
                7 => ColorHelper.RgbValuesToColor(0xff, 0x08, 0x08),
                // Unknown? Dark Purple:
                8 => ColorHelper.RgbValuesToColor(0x9c, 0x27, 0xb0),
                // Unknown? Teal:
                9 => ColorHelper.RgbValuesToColor(0x00, 0xff, 0xff),
                // Unknown? Lime Green:
                10 => ColorHelper.RgbValuesToColor(0xbf, 0xff, 0x00),
                // Unknown? Lime Green:
                11 => ColorHelper.RgbValuesToColor(0xbf, 0xff, 0x00),
                // Unknown? Dark Gray:
                12 => ColorHelper.RgbValuesToColor(0xA9, 0xA9, 0xA9),
                // Unknown? Blacks,Grays,Whites
                13 => ColorHelper.RgbValuesToColor(0x28, 0x28, 0x28),
                14 => ColorHelper.RgbValuesToColor(0x29, 0x29, 0x29),
                15 => ColorHelper.RgbValuesToColor(0x2A, 0x2A, 0x2A),
                16 => ColorHelper.RgbValuesToColor(0x2B, 0x2C, 0x2D),
                17 => ColorHelper.RgbValuesToColor(0xff, 0x62, 0x37),
                18 => ColorHelper.RgbValuesToColor(0x30, 0x31, 0x32),
                19 => ColorHelper.RgbValuesToColor(0x34, 0x35, 0x00),
                20 => ColorHelper.RgbValuesToColor(0x35, 0x40, 0x36),
                21 => ColorHelper.RgbValuesToColor(0x37, 0x38, 0x39),
                // Unknown? Dark Gray:
                22 => ColorHelper.RgbValuesToColor(0x3a, 0x3b, 0x3c),
                23 => ColorHelper.RgbValuesToColor(0x3d, 0x3e, 0x3f),
                24 => ColorHelper.RgbValuesToColor(0x5c, 0x3f, 0x42),
                25 => ColorHelper.RgbValuesToColor(0x43, 0x44, 0xA9),
                _ => throw new ArgumentOutOfRangeException("Unknown color")
            };

        /// <summary>
        /// Example: "Work, Travel" splits to "Work", and the first group whose DisplayName is
        /// exactly "Work" (case-sensitive) is returned. Category groups sit before the default
        /// group in the list, so they win when names clash. ", Travel" yields an empty first
        /// category, which normally finds no group and returns the default.
        /// </summary>
        public Group GetGroup(string categories)
        {
            // Calling this before SetDefaultGroup throws a plain Exception instead of returning
            // null.
            if (this.DefaultGroup == null)
            {
                throw new Exception("Default outlook group is not initialized!");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return this.DefaultGroup;
            }

            // If there are multiple categories, just take the first one
            var firstCategory = categories.Split(new[] { ',' }, StringSplitOptions.None).First().Trim();

            var category = this.FirstOrDefault(x => x.DisplayName == firstCategory);

            if (category == null)
            {
                category = this.DefaultGroup;
            }

            return category;
        }
    }
}
