/*
 * Describes a family on a card: its ID, home and mailing addresses, head of household, clinic
 * details and a fixed list of Participant entries. Clone returns a copy that shares no Participant
 * objects with the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDISDataDefinitions
{
    public class Demographics
    {
        // a card holds eight participants, written and read by index
        private const int MAX_PARTICIPANTS = 8;

        public long FamilyID { get; set; }
        public string FamilyAddress1 { get; set; }
        public string FamilyAddress2 { get; set; }
        public string FamilyCity { get; set; }
        public string FamilyState { get; set; }
        public string FamilyZip { get; set; }
        public string FamilyMailingAddress1 { get; set; }
        public string FamilyMailingCity { get; set; }
        public string FamilyMailingZip { get; set; }
        public DateTime DateOfLastIncomeDetermination { get; set; }
        public string HeadOfHouseholdFirstName { get; set; }
        public string HeadOfHouseholdLastName { get; set; }
        public string HeadOfHouseholdMiddleInitial { get; set; }
        public string ClinicName { get; set; }
        public string ClinicOfficialName { get; set; }
        public string ClinicAddress1 { get; set; }
        public string ClinicAddress2 { get; set; }
        public string ClinicCity { get; set; }
        public string ClinicState { get; set; }
        public string ClinicZip { get; set; }
        public string ClinicPhoneNumber { get; set; }
        /// <summary>
        /// At construction the list holds eight fresh Participant objects and no nulls, so indexes
        /// 0 to 7 can be used straight away. The private setter keeps outside code from swapping in
        /// another list.
        /// </summary>
        public List<Participant> Participants { get; private set; } =
            Enumerable.Range(0, MAX_PARTICIPANTS).Select(i => new Participant()).ToList();

        public Demographics Clone()
        {
            // MemberwiseClone would share the Participants list. ConvertAll builds a new list of
            // the same length with each Participant cloned, so editing a participant on the copy
            // leaves the original untouched.
            Demographics copy = (Demographics)MemberwiseClone();
            copy.Participants = Participants.ConvertAll(p => p.Clone());
            return copy;
        }
    }
}
