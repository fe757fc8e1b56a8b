/*
 * Tests the Vx570 reader's conversions between DataTables and its benefit and demographic objects.
 * All calls go through one shared reader whose constructor never ran. Helpers build in-memory
 * tables from compact strings: benefit rows with fixed issuing fields, and single-row tables from
 * name=value pairs. The tests check period grouping and padding with blank periods, the error
 * codes and messages for bad benefit structure, a table round trip, field mapping into
 * demographics and participants, and the order used for benefit periods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using EDISCardReaders;
using EDISDataDefinitions;
using Xunit;

namespace EDISCardReaders.Tests
{
    // The Vx570's constructor needs the Windows COM server, so its conversions run on an uninitialized reader.
    public class Vx570ConversionTests
    {
        /// <summary>
        /// GetUninitializedObject allocates the instance without running any constructor, so every
        /// field holds its default value. Only methods that work from their arguments, not from
        /// state a constructor would set, can be tested through it. It is static and shared by
        /// every test.
        /// </summary>
        private static readonly EDISCardReaderVx570 Reader = (EDISCardReaderVx570)RuntimeHelpers.GetUninitializedObject(typeof(EDISCardReaderVx570));

        // rows written as "start,end,itemCode,units;..."
        private static DataTable BenefitRows(string rows)
        {
            DataTable dt = new DataTable();
            foreach (string column in new[] { "issuingSiteID", "issueDate", "issueTime", "startDate", "endDate", "itemCode", "availableUnits" })
            {
                dt.Columns.Add(column);
            }
            // Each row string needs at least four comma-separated fields or row[3] throws. An
            // empty field, as in ",,", becomes an empty string; the structural-error case uses
            // this for a row with no item and no units.
            foreach (string[] row in rows.Split(';').Select(r => r.Split(',')))
            {
                // The three issuing columns get the same constant values on every row, so these
                // tests vary only the period dates, item code and units.
                dt.Rows.Add("00042", "12/01/2026", "0930", row[0], row[1], row[2], row[3]);
            }
            return dt;
        }

        [Fact]
        public void CreateBenefits_GivesEachPeriodWithItems_BlanksLast()
        {
            // Two rows share the first period and one row forms the second, so two filled periods
            // are expected, and the first collects both of its items into its arrays.
            List<BenefitsData> periods = Reader.CreateBenefits(BenefitRows(
                "12/01/2026,12/31/2026,19000,100;12/01/2026,12/31/2026,21000,250;01/01/2027,01/31/2027,19000,300"));

            // The expected count of four shows the result padded with blank periods, which carry
            // the fixed blank-period start date after the real ones.
            Assert.Equal(4, periods.Count);
            Assert.Equal(new[] { "12/01/2026", "01/01/2027", "01/01/2000", "01/01/2000" }, periods.Select(p => p.StartDate));
            Assert.Equal("12/31/2026", periods[0].EndDate);
            // Unused item and unit slots hold empty strings, so they are filtered out before
            // comparing; the expected order shows items kept in row order within a period.
            Assert.Equal(new[] { "19000", "21000" }, periods[0].ItemCode.Where(c => c != ""));
            Assert.Equal(new[] { "100", "250" }, periods[0].AvailableUnits.Where(u => u != ""));
            Assert.Equal(new[] { "300" }, periods[1].AvailableUnits.Where(u => u != ""));
        }

        /// <summary>
        /// Code 1 covers date problems: an unparsable date, an end before its start, and
        /// overlapping periods. Code 3 covers structure: an empty item row between filled rows of
        /// one period, and non-numeric units, whose message names the period by its start date.
        /// </summary>
        [Theory]
        [InlineData("13/45/2026,12/31/2026,19000,100", 1, "not a valid date")]
        [InlineData("12/31/2026,12/01/2026,19000,100", 1, "are not valid for benefit period")]
        [InlineData("12/01/2026,12/31/2026,19000,100;12/15/2026,01/15/2027,19000,100", 1, "overlap")]
        [InlineData("12/01/2026,12/31/2026,19000,100;12/01/2026,12/31/2026,,;12/01/2026,12/31/2026,21000,100", 3, "structural error")]
        [InlineData("12/01/2026,12/31/2026,19000,ten", 3, "units for benefit period starting on 12/01/2026 are not all numeric")]
        public void CreateBenefits_RejectsBadStructure(string rows, int code, string message)
        {
            FoodStructureException ex = Assert.Throws<FoodStructureException>(() => Reader.CreateBenefits(BenefitRows(rows)));
            Assert.Equal(code, ex.Code);
            // Contains rather than Equal fixes only the stated fragment of each message.
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void CreateBenefitsDT_RoundTripsThroughCreateBenefits()
        {
            BenefitsData first = new BenefitsData { IssuingSiteID = "00042", IssueDate = "12/01/2026", IssueTime = "0930", StartDate = "12/01/2026", EndDate = "12/31/2026" };
            first.ItemCode[0] = "19000";
            first.AvailableUnits[0] = "100";
            // The second period starts from a clone of the first and then gains an item in slot 1,
            // so the two differ in dates and in item count.
            BenefitsData second = first.Clone();
            second.StartDate = "01/01/2027";
            second.EndDate = "01/31/2027";
            second.ItemCode[1] = "21000";
            second.AvailableUnits[1] = "250";

            // The trailing default BenefitsData is an empty period; after the round trip it reads
            // back with the blank-period start date.
            List<BenefitsData> periods = Reader.CreateBenefits(Reader.CreateBenefitsDT(new List<BenefitsData> { first, second, new BenefitsData() }));

            // Zip stops at the shorter sequence, so only the two filled periods are compared.
            // Whole item and unit arrays are compared, empty slots included.
            foreach ((BenefitsData written, BenefitsData read) in new[] { first, second }.Zip(periods))
            {
                Assert.Equal(written.StartDate, read.StartDate);
                Assert.Equal(written.EndDate, read.EndDate);
                Assert.Equal(written.ItemCode, read.ItemCode);
                Assert.Equal(written.AvailableUnits, read.AvailableUnits);
            }
            Assert.Equal("01/01/2000", periods[2].StartDate);
        }

        private static DataTable Row(params string[] columnValues)
        {
            DataTable dt = new DataTable();
            foreach (string columnValue in columnValues)
            {
                // Each argument is name=value: text before the first '=' names the column, and
                // text after it, up to any second '=', is the value. So "risk3=" gives an empty
                // string.
                dt.Columns.Add(columnValue.Split('=')[0]);
            }
            // All values go into one row, so every table built here has exactly one row.
            dt.Rows.Add(columnValues.Select(cv => (object)cv.Split('=')[1]).ToArray());
            return dt;
        }

        private static DataTable Household(string householdID)
        {
            // Only the household ID varies, which lets a test pass a value that does not parse as
            // a number.
            return Row("householdID=" + householdID, "guardianFirst=Rosa", "guardianLast=Lopez", "guardianMI=M", "address1=12 Main St", "address2=Apt 3",
                "city=Provo", "state=UT", "zipCode=84601", "mailingAddress1=PO Box 9", "mailingCity=Orem", "mailingZipCode=84057",
                "incomeDetermineDate=11/30/2026", "laName=Provo WIC", "laAddress1=1 Clinic Way", "laAddress2=Suite 2", "laCity=Provo",
                "laState=UT", "laZipCode=84604", "laPhone=8015550100", "laOfficialName=Utah County WIC");
        }

        [Fact]
        public void CreateDemographics_PutsRowsOnTheirFields_AndGivesNullForAnUnparsableRow()
        {
            DataTable client = Row("partid=2002", "lastname=Lopez", "firstname=Ana", "mi=R", "dob=01/15/2025", "gender=F");
            DataTable cert = Row("risk1=101", "risk2=201", "risk3=", "foodpkg=IV", "rxexpdate=06/30/2027", "certDate=12/01/2026",
                "certenddate=12/31/2027", "height=30", "weight=22", "hct=35", "hgb=12", "measuredate=12/01/2026", "category=I", "priority=1");

            Demographics demo = Reader.CreateDemographics(Household("1001"), client, cert);

            Assert.Equal(1001, demo.FamilyID);
            Assert.Equal(new[] { "Rosa", "Lopez", "M", "12 Main St", "Apt 3", "Provo", "UT", "84601", "PO Box 9", "Orem", "84057" },
                new[] { demo.HeadOfHouseholdFirstName, demo.HeadOfHouseholdLastName, demo.HeadOfHouseholdMiddleInitial, demo.FamilyAddress1,
                    demo.FamilyAddress2, demo.FamilyCity, demo.FamilyState, demo.FamilyZip, demo.FamilyMailingAddress1, demo.FamilyMailingCity, demo.FamilyMailingZip });
            Assert.Equal(new DateTime(2026, 11, 30), demo.DateOfLastIncomeDetermination);
            Assert.Equal(new[] { "Provo WIC", "1 Clinic Way", "Suite 2", "Provo", "UT", "84604", "8015550100", "Utah County WIC" },
                new[] { demo.ClinicName, demo.ClinicAddress1, demo.ClinicAddress2, demo.ClinicCity, demo.ClinicState, demo.ClinicZip,
                    demo.ClinicPhoneNumber, demo.ClinicOfficialName });

            // The client and certification rows together fill the first participant. Strings copy
            // through, dates parse to DateTime, measurements to decimal and single-letter codes to
            // char.
            Participant ana = demo.Participants[0];
            Assert.Equal(2002, ana.ParticipantID);
            Assert.Equal(new[] { "Lopez", "Ana", "R", "101", "201", "", "IV" },
                new[] { ana.LastName, ana.FirstName, ana.MiddleInitial, ana.RiskFactor1, ana.RiskFactor2, ana.RiskFactor3, ana.FoodPackage });
            Assert.Equal(new[] { new DateTime(2025, 1, 15), new DateTime(2027, 6, 30), new DateTime(2026, 12, 1), new DateTime(2027, 12, 31), new DateTime(2026, 12, 1) },
                new[] { ana.DateOfBirth, ana.ExpirationDate, ana.CertificationDate, ana.EndDate, ana.MedicalMeasurementDate });
            Assert.Equal(new[] { 30m, 22m, 35m, 12m }, new[] { ana.Height, ana.Weight, ana.Hematocrit, ana.Hemoglobin });
            Assert.Equal(new[] { 'F', 'I', '1' }, new[] { ana.Gender, ana.ProgramCategory, ana.Priority });
            // With only one client row given, the second participant slot exists but keeps ID
            // zero.
            Assert.Equal(0, demo.Participants[1].ParticipantID);

            // A household ID that does not parse makes the whole conversion return null rather
            // than throw.
            Assert.Null(Reader.CreateDemographics(Household("not a number"), client, cert));
        }

        [Fact]
        public void BenefitsDateComparer_SortsByStartDate_EmptyDatesLast()
        {
            List<BenefitsData> periods = new[] { "01/01/2000", "02/01/2027", "12/01/2026" }.Select(d => new BenefitsData { StartDate = d }).ToList();

            // The comparer orders real periods by ascending start date but puts the blank-period
            // date last, even though it is the earliest calendar date.
            periods.Sort(new BenefitsDateComparer());

            Assert.Equal(new[] { "12/01/2026", "02/01/2027", "01/01/2000" }, periods.Select(p => p.StartDate));
        }
    }
}
