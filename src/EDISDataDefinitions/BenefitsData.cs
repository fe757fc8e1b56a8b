/*
 * Holds one benefit period as date and site strings plus two 40-slot lists of item codes and
 * available units. Clone gives a copy whose lists are separate from the original's.
 */
using System.Collections.Generic;
using System.Linq;

namespace EDISDataDefinitions
{
    public class BenefitsData
    {
        // the card's empty date: a period holding it is no period
        private const string EMPTY_DATE = "01/01/2000";
        private const int ITEMS_PER_PERIOD = 40;

        public string IssuingSiteID { get; set; } = string.Empty;
        public string IssueDate { get; set; } = EMPTY_DATE;
        public string IssueTime { get; set; } = string.Empty;
        public string StartDate { get; set; } = EMPTY_DATE;
        public string EndDate { get; set; } = EMPTY_DATE;
        /// <summary>
        /// Both lists start as 40 empty strings, so slots can be set by index without adding. The
        /// private setter means only this class can replace either list object.
        /// </summary>
        public List<string> ItemCode { get; private set; } = Enumerable.Repeat(string.Empty, ITEMS_PER_PERIOD).ToList();
        public List<string> AvailableUnits { get; private set; } = Enumerable.Repeat(string.Empty, ITEMS_PER_PERIOD).ToList();

        public BenefitsData Clone()
        {
            // MemberwiseClone alone would leave both objects sharing the same two lists. The next
            // two lines give the copy its own lists, so changing a slot in one object does not
            // change the other.
            BenefitsData copy = (BenefitsData)MemberwiseClone();
            copy.ItemCode = new List<string>(ItemCode);
            copy.AvailableUnits = new List<string>(AvailableUnits);
            return copy;
        }
    }
}
