/*
 * Orders BenefitsData by the date parsed from StartDate, placing entries dated 2000-01-01 after
 * all other dates; a StartDate that DateTime.Parse cannot read throws.
 */
using System;
using System.Collections.Generic;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    public class BenefitsDateComparer : IComparer<EDISDataDefinitions.BenefitsData>
    {
        public int Compare(EDISDataDefinitions.BenefitsData x, EDISDataDefinitions.BenefitsData y)
        {
            int returnValue;
            DateTime dt = new DateTime(2000, 1, 1);
            DateTime dx = DateTime.Parse(x.StartDate);
            DateTime dy = DateTime.Parse(y.StartDate);
            // Example: x on 2000-01-01 and y on 2015-03-01 gives 1, so x sorts after y; if both
            // fall on that date, the plain comparison below returns 0.
            if ((dx.CompareTo(dt) == 0) && (dy.CompareTo(dt) != 0))
            {
                returnValue = 1;
            }
            else if ((dx.CompareTo(dt) != 0) && (dy.CompareTo(dt) == 0))
            {
                returnValue = -1;
            }
            else
            {
                returnValue = DateTime.Compare(DateTime.Parse(x.StartDate), DateTime.Parse(y.StartDate));
            }
            return returnValue;
        }
    }
}
