using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EDISCardReaders;
using EDISDataDefinitions;
using Xunit;

namespace EDISCardReaders.Tests
{
    // Each job as a caller runs it: the reader comes from the factory and the shipped CardReaders.xml (here: the
    // cyberJack stand-in). The card and the console are shared by the process, so these tests run one after another.
    public class ReaderJobTests
    {
        /// <summary>
        /// The text that every EDISCardReaderDunsel call is expected to report. It is checked with
        /// Contains, so it may be part of a longer message.
        /// </summary>
        private const string NOT_INITIALIZED = "The card reader could not be initialized.";
        /// <summary>
        /// The reader gives benefit dates back as MM/dd/yyyy text, so expected dates are built in
        /// that format.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("MM/dd/yyyy");

        private static IEDISCardReader ActiveReader()
        {
            return EDISCardReaderFactory.GetEDISCardReaderFactory().GetActiveCardReader();
        }

        /// <summary>
        /// Initialize's result is not checked here; Initialize_ConnectsToTheCard checks it.
        /// </summary>
        private static IEDISCardReader Connected()
        {
            IEDISCardReader reader = ActiveReader();
            reader.Initialize(true, "610393", "", "UT", "TEST");
            return reader;
        }

        /// <summary>
        /// Writes a reader list under the factory's file name in a new temporary folder, giving the
        /// names priorities 1, 2, 3 in the order passed. It then asks the factory for the active
        /// reader while that folder is the current directory.
        /// </summary>
        private static IEDISCardReader ReaderFrom(params string[] names)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string before = Directory.GetCurrentDirectory();
            // For example, ("A", "B") becomes <cardreaders><cardreader name="A" priority="1"
            // /><cardreader name="B" priority="2" /></cardreaders>.
            File.WriteAllText(Path.Combine(folder, EDISCardReader_Factory.CARD_READER_FILE), "<cardreaders>" +
                string.Concat(names.Select((name, i) => string.Format("<cardreader name=\"{0}\" priority=\"{1}\" />", name, i + 1))) + "</cardreaders>");
            Directory.SetCurrentDirectory(folder);
            try
            {
                return ActiveReader();
            }
            finally
            {
                // The old directory comes back even if the factory throws, so later tests find the
                // shipped reader list again.
                Directory.SetCurrentDirectory(before);
            }
        }

        private static string Display(Action step, string typed = "")
        {
            TextWriter output = Console.Out;
            TextReader input = Console.In;
            StringWriter display = new StringWriter();
            Console.SetOut(display);
            Console.SetIn(new StringReader(typed));
            try
            {
                step();
            }
            finally
            {
                // Restored in finally, so a failing step does not leave later tests writing to
                // this writer or reading from this string.
                Console.SetOut(output);
                Console.SetIn(input);
            }
            return display.ToString();
        }

        /// <summary>
        /// Participant i (0 or 1) gets ID familyID + i + 1, birth year 1995 + 30i, category
        /// "PI"[i], risk factor "10" + i and height 60 - 30i. For 1001 that gives IDs 1002 and
        /// 1003, years 1995 and 2025, 'P' and 'I', "100" and "101", and heights 60 and 30, as the
        /// demographics test expects.
        /// </summary>
        private static Demographics Household(long familyID)
        {
            Demographics demo = new Demographics
            {
                FamilyID = familyID, HeadOfHouseholdFirstName = "Rosa", HeadOfHouseholdLastName = "Lopez", FamilyAddress1 = "12 Main St",
                FamilyCity = "Provo", FamilyState = "UT", FamilyZip = "84601", DateOfLastIncomeDetermination = new DateTime(2026, 11, 30),
                ClinicName = "Provo WIC", ClinicPhoneNumber = "8015550100"
            };
            string[] names = { "Rosa", "Ana" };
            for (int i = 0; i < names.Length; i++)
            {
                Participant part = demo.Participants[i];
                part.ParticipantID = familyID + i + 1;
                part.FirstName = names[i];
                part.LastName = "Lopez";
                part.DateOfBirth = new DateTime(1995 + 30 * i, 4, 2);
                part.Gender = 'F';
                part.ProgramCategory = "PI"[i];
                part.Priority = '1';
                part.RiskFactor1 = "10" + i;
                part.Height = 60 - 30 * i;
                part.CertificationDate = new DateTime(2026, 12, 1);
            }
            return demo;
        }

        /// <summary>
        /// Start and end are counted in days from today, so a test can place periods in the past or
        /// the future. IssuingSiteID is given as "42", and the benefits test expects it back as
        /// "00042".
        /// </summary>
        private static BenefitsData Period(int startDay, int endDay, string itemCode, string units)
        {
            BenefitsData period = new BenefitsData
            {
                IssuingSiteID = "42", IssueDate = Today, IssueTime = "0930",
                StartDate = DateTime.Today.AddDays(startDay).ToString("MM/dd/yyyy"), EndDate = DateTime.Today.AddDays(endDay).ToString("MM/dd/yyyy")
            };
            period.ItemCode[0] = itemCode;
            period.AvailableUnits[0] = units;
            return period;
        }

        [Fact]
        public void Factory_GivesTheCyberJack_OrTheDunselWhenNoReaderStarts()
        {
            Assert.IsType<EDISCardReaderCyberJack>(ActiveReader());
            Assert.IsType<EDISCardReaderDunsel>(ReaderFrom("EDISCardReaderVx570", "NoSuchReader", "EDISCardReaderDunsel"));
        }

        [Fact]
        public void Initialize_ConnectsToTheCard()
        {
            IEDISCardReader reader = ActiveReader();

            // Success is expected to return an empty string, not null.
            Assert.Equal("", reader.Initialize(true, "610393", "", "UT", "TEST"));
            Assert.True(reader.ProcessingResult.LastSuccess);
        }

        [Fact]
        public void Messages_ShowOnTheDisplay_InTheChosenLanguage()
        {
            IEDISCardReader reader = Connected();
            reader.SetMessages(new List<CardMessage> { new CardMessage { Key = "21", ID = WIC_Constants.WIC_READING_CARD, EnglishMsg = "Reading Card", SpanishMsg = "Leyendo tarjeta" } });

            // Message shows free text on the display, where the captured output finds it.
            Assert.Contains("Hello Rosa", Display(() => reader.Message("Hello Rosa")));
            // Language 1 is expected to select each message's Spanish text, so reading the card
            // state shows the Spanish reading-card message.
            reader.SetLanguage(1);
            Assert.Contains("Leyendo tarjeta", Display(() => reader.ReadCardState()));
        }

        [Fact]
        public void Demographics_WrittenAreReadBack()
        {
            IEDISCardReader reader = Connected();

            // WriteDemographics is expected to return true on success.
            Assert.True(reader.WriteDemographics(Household(1001)));
            Demographics demo = reader.ReadDemographics();

            Assert.Equal(1001, demo.FamilyID);
            Assert.Equal(new[] { "Rosa", "Lopez", "12 Main St", "Provo", "UT", "84601", "Provo WIC", "8015550100" },
                new[] { demo.HeadOfHouseholdFirstName, demo.HeadOfHouseholdLastName, demo.FamilyAddress1, demo.FamilyCity, demo.FamilyState,
                    demo.FamilyZip, demo.ClinicName, demo.ClinicPhoneNumber });
            Assert.Equal(new DateTime(2026, 11, 30), demo.DateOfLastIncomeDetermination);
            // The third slot was never filled and reads back with ID 0.
            Assert.Equal(new long[] { 1002, 1003, 0 }, demo.Participants.Take(3).Select(p => p.ParticipantID));
            Assert.Equal(new[] { "Rosa", "Ana" }, demo.Participants.Take(2).Select(p => p.FirstName));
            Assert.Equal(new[] { new DateTime(1995, 4, 2), new DateTime(2025, 4, 2) }, demo.Participants.Take(2).Select(p => p.DateOfBirth));
            Assert.Equal(new[] { 'P', 'I' }, demo.Participants.Take(2).Select(p => p.ProgramCategory));
            Assert.Equal(new[] { "100", "101" }, demo.Participants.Take(2).Select(p => p.RiskFactor1));
            Assert.Equal(new[] { 60m, 30m }, demo.Participants.Take(2).Select(p => p.Height));
            Assert.All(demo.Participants.Take(2), p => Assert.Equal(('F', '1', new DateTime(2026, 12, 1)), (p.Gender, p.Priority, p.CertificationDate)));
        }

        [Fact]
        public void Benefits_AreIssuedInDateOrder_DeletedByMark_AndEndedPeriodsSkipped()
        {
            IEDISCardReader reader = Connected();

            // The later period is passed first, so the test checks that periods come back in
            // start-date order whatever the input order.
            reader.SetBenefits(new List<BenefitsData> { Period(40, 69, "21000", "250"), Period(0, 29, "19000", "100") });
            List<BenefitsData> periods = reader.ReadBenefits();

            // The two issued periods come first, then the first unused slot, which starts on the
            // card's blank reference date.
            Assert.Equal(new[] { Today, DateTime.Today.AddDays(40).ToString("MM/dd/yyyy"), "01/01/2000" }, periods.Take(3).Select(p => p.StartDate));
            Assert.Equal(DateTime.Today.AddDays(29).ToString("MM/dd/yyyy"), periods[0].EndDate);
            // The site ID, given as "42", comes back padded to five digits.
            Assert.Equal(("00042", "0930"), (periods[0].IssuingSiteID, periods[0].IssueTime));
            Assert.Equal(new[] { "19000" }, periods[0].ItemCode);
            Assert.Equal(new[] { "100" }, periods[0].AvailableUnits);
            Assert.Equal(new[] { "21000" }, periods[1].ItemCode);
            Assert.Equal(new[] { "250" }, periods[1].AvailableUnits);

            // A period with the same dates as the one starting in 40 days, whose item list is
            // replaced by the single code "1", is what the test name calls a deletion mark.
            BenefitsData deletion = Period(40, 69, "", "");
            deletion.ItemCode.Clear();
            deletion.ItemCode.Add("1");
            // The period that ended three days ago is passed as well and is expected not to
            // appear.
            reader.SetBenefits(new List<BenefitsData> { deletion, Period(-40, -3, "19000", "100") });
            periods = reader.ReadBenefits();

            // Only today's period is left: the marked period is gone and the ended one was
            // skipped.
            Assert.Equal(new[] { Today, "01/01/2000" }, periods.Take(2).Select(p => p.StartDate));
            Assert.Equal(new[] { "19000" }, periods[0].ItemCode);
        }

        [Fact]
        public void CardState_SetIsReadBack()
        {
            IEDISCardReader reader = Connected();
            DateTime authorized = new DateTime(2026, 12, 1);

            // Every CardState field is set, including HotListLockDate, so each one is checked
            // after the read.
            Assert.True(reader.SetCardState(new CardState
            {
                AuthorizationDate = authorized, HotListLockDate = authorized.AddDays(1), StatusChangeDate = authorized.AddDays(2),
                StatusChangeReason = "1C", RevocationReason = "02"
            }));
            CardState state = reader.ReadCardState();

            Assert.Equal(new[] { authorized, authorized.AddDays(1), authorized.AddDays(2) }, new[] { state.AuthorizationDate, state.HotListLockDate, state.StatusChangeDate });
            // The PAN was not set on the CardState; it comes from the card.
            Assert.Equal(("1C", "02", "6103930000001234"), (state.StatusChangeReason, state.RevocationReason, state.PAN));
        }

        [Fact]
        public void AdminData_GivesTheCardsVersionsReferenceDateAndPAN()
        {
            AdminData admin = Connected().ReadAdminData();

            Assert.Equal((1, 2, new DateTime(2000, 1, 1), "6103930000001234"), (admin.majorVersion, admin.minorVersion, admin.referenceDate, admin.PAN));
        }

        [Fact]
        public void PIN_IsAssignedCheckedAndChanged_WrongCancelledAndLocked()
        {
            IEDISCardReader reader = Connected();
            string Error(Action<int> pinStep, string typed)
            {
                Display(() => pinStep(1), typed);
                return reader.ProcessingResult.LastErrorMessage;
            }

            // Assigning asks for the new PIN twice.
            Assert.Equal("", Error(reader.AssignNewPIN, "1234\n1234\n"));
            Assert.Equal("", Error(reader.CheckPIN, "1234\n"));
            // This failed assignment must leave the PIN at 1234, because ChangePIN below enters
            // 1234 as the current PIN.
            Assert.Equal("PIN entries did not match.", Error(reader.AssignNewPIN, "4321\n4322\n"));
            // ChangePIN takes the current PIN, then the new one twice.
            Assert.Equal("", Error(reader.ChangePIN, "1234\n5678\n5678\n"));
            Assert.Equal("", Error(reader.CheckPIN, "5678\n"));
            Assert.Equal("Invalid PIN entered.", Error(reader.CheckPIN, "1234\n"));
            // No input at all ends the entry at once and counts as a cancel.
            Assert.Equal("PIN operation was cancelled.", Error(reader.CheckPIN, ""));
            Error(reader.CheckPIN, "1111\n");
            Error(reader.CheckPIN, "2222\n");
            Assert.Equal("PIN is locked.", Error(reader.CheckPIN, "5678\n"));
        }

        [Fact]
        public void ClearAllData_LeavesABlankHouseholdAndCardState()
        {
            IEDISCardReader reader = Connected();
            // The household and the card state are written first, so the clear has something to
            // remove.
            reader.WriteDemographics(Household(2001));
            reader.SetCardState(new CardState { AuthorizationDate = new DateTime(2026, 12, 1), StatusChangeReason = "1" });
            reader.ReadDemographics();

            reader.ClearAllData();
            Demographics demo = reader.ReadDemographics();
            CardState state = reader.ReadCardState();

            // After the clear, IDs read back as zero and text as empty.
            Assert.Equal((0L, "", 0L), (demo.FamilyID, demo.HeadOfHouseholdLastName, demo.Participants[0].ParticipantID));
            // A cleared date reads back as the card's reference date, the same blank that unused
            // benefit periods start on.
            Assert.Equal(new DateTime(2000, 1, 1), state.AuthorizationDate);
        }

        [Fact]
        public void Close_EndsTheSession_AndANewInitializeSeesTheCard()
        {
            IEDISCardReader reader = Connected();
            reader.WriteDemographics(Household(3001));

            reader.Close();
            // After Close, reading returns null instead of data, and the error expected is the
            // no-card timeout.
            Assert.Null(reader.ReadDemographics());
            Assert.Equal("No card was found in card reader after 60 seconds.", reader.ProcessingResult.LastErrorMessage);

            reader.Initialize(true, "610393", "", "UT", "TEST");
            Assert.Equal(3001, reader.ReadDemographics().FamilyID);
        }

        [Fact]
        public void Dunsel_ReportsEveryCallAsNotInitialized()
        {
            IEDISCardReader reader = ReaderFrom("EDISCardReaderDunsel");
            // Each entry calls one EDISCardReaderDunsel job, including Initialize and the printer
            // and magnetic stripe interfaces it is expected to implement. Where a job returns a
            // value, the entry also asserts on it.
            Action[] calls =
            {
                () => reader.Initialize(true, "610393", "", "UT", "TEST"),
                () => Assert.Null(reader.ReadDemographics()),
                () => Assert.False(reader.WriteDemographics(Household(1))),
                () => ((IEDISCardReaderPrinter)reader).PrintReceipt(),
                () => Assert.Null(((IEDISCardReaderMagneticStripe)reader).ReadMagneticStripe())
            };

            Assert.All(calls, call =>
            {
                // Clearing first ties the error checked below to this call alone.
                reader.ProcessingResult.ClearErrors();
                call();
                Assert.Contains(NOT_INITIALIZED, reader.ProcessingResult.LastErrorMessage);
                Assert.False(reader.ProcessingResult.LastSuccess);
            });
        }
    }
}
