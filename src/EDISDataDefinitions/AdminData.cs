/*
 * Holds a card's format versions, reference date and PAN, as ReadAdminData returns them.
 */
using System;

namespace EDISDataDefinitions
{
    public class AdminData
    {
        public int majorVersion { get; set; }
        public int minorVersion { get; set; }
        public DateTime referenceDate { get; set; }
        public string PAN { get; set; }
    }
}
