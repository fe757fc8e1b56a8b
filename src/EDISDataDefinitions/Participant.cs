/*
 * Holds one participant's identity, dates, health measurements and program codes as plain
 * properties. All its fields are value types or strings, so the shallow Clone that Demographics
 * uses gives a fully separate copy.
 */
using System;

namespace EDISDataDefinitions
{
    public class Participant
    {
        public long ParticipantID { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string MiddleInitial { get; set; }
        public DateTime DateOfBirth { get; set; }
        public char Gender { get; set; }
        public string RiskFactor1 { get; set; }
        public string RiskFactor2 { get; set; }
        public string RiskFactor3 { get; set; }
        public string FoodPackage { get; set; }
        public DateTime ExpirationDate { get; set; }
        public DateTime CertificationDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal Height { get; set; }
        public decimal Weight { get; set; }
        public decimal Hematocrit { get; set; }
        public decimal Hemoglobin { get; set; }
        public DateTime MedicalMeasurementDate { get; set; }
        public char ProgramCategory { get; set; }
        public char Priority { get; set; }

        internal Participant Clone()
        {
            // A shallow copy is enough here because DateTime, decimal and char are copied by value
            // and strings cannot be changed in place. Any reference-type field added later would
            // be shared between copies.
            return (Participant)MemberwiseClone();
        }
    }
}
