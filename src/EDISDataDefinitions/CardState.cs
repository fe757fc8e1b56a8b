/*
 * Holds a card's PAN together with its authorization, hot-list lock and status-change dates and
 * reasons.
 */
using System;

namespace EDISDataDefinitions
{
    public class CardState
    {
        public string PAN { get; set; }
        public DateTime AuthorizationDate { get; set; }
        public DateTime HotListLockDate { get; set; }
        public DateTime StatusChangeDate { get; set; }
        public string StatusChangeReason { get; set; }
        public string RevocationReason { get; set; }
    }
}
