/*
 * Runs each job of the reader that the factory makes active, once and in order: connect, load the
 * display messages, write and read back a household, issue and read two benefit periods, set and
 * read the card state, read the admin data, assign and check a PIN at the keypad, then close.
 * Every step uses the static _reader. Report reads that reader's ProcessingResult, so each Report
 * must come right after its step, before the next reader call replaces that result. The Household,
 * Period and ReaderMessages helpers only build the data that the steps write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDISCardReaders;
using EDISDataDefinitions;

namespace EDISCardReadersExample
{
    /// <summary>What a clinic program does with a card: the reader's display shows on the console, and a PIN is typed at its prompt.</summary>
    class Program
    {
        /// <summary>
        /// Static so that Report can read the ProcessingResult of the same reader Main works with;
        /// it must be set before the first Report.
        /// </summary>
        static IEDISCardReader _reader;

        static void Main()
        {
            // The factory decides which reader class runs, and the printed type name shows which
            // one it chose.
            _reader = EDISCardReaderFactory.GetEDISCardReaderFactory().GetActiveCardReader();
            Console.WriteLine("Active card reader: " + _reader.GetType().Name);

            // Initialize returns an error text, which is empty (or null) on success. Every later
            // job needs this connection first.
            string error = _reader.Initialize(true, "610393", "", "UT", "TEST");
            // A null result makes Report print the reader's error message instead of the success
            // text.
            Report("Initialize", string.IsNullOrEmpty(error) ? "connected to the card" : null);
            _reader.SetMessages(ReaderMessages());
            Report("SetMessages", "English and Spanish reader messages set");

            // The write's bool result is not kept. The Report below reads ProcessingResult after
            // the read, so it tells whether the read succeeded.
            _reader.WriteDemographics(Household());
            Demographics demo = _reader.ReadDemographics();
            // Participant slots that were never filled read back with ID 0, so only the two filled
            // here are listed.
            Report("Demographics", demo == null ? null : string.Format("household {0}, {1} {2}; {3}", demo.FamilyID, demo.HeadOfHouseholdFirstName,
                demo.HeadOfHouseholdLastName, string.Join(", ", demo.Participants.Where(p => p.ParticipantID != 0)
                    .Select(p => string.Format("{0} {1} {2} born {3:MM/dd/yyyy}", p.ParticipantID, p.FirstName, p.LastName, p.DateOfBirth)))));

            // Two periods, each with one item: 19000 x 100 starting today, and 21000 x 250
            // starting a month later.
            _reader.SetBenefits(new List<BenefitsData> { Period(DateTime.Today, "19000", "100"), Period(DateTime.Today.AddMonths(1), "21000", "250") });
            List<BenefitsData> benefits = _reader.ReadBenefits();
            // Unused period slots read back starting on "01/01/2000", the card's blank date, and
            // are dropped. Zip pairs each item code with the units at the same position, and pairs
            // with an empty code are skipped, so a period prints as e.g. "start-end: 19000 x 100".
            Report("Benefits", benefits == null ? null : string.Join("; ", benefits.Where(b => b.StartDate != "01/01/2000")
                .Select(b => string.Format("{0}-{1}: {2}", b.StartDate, b.EndDate,
                    string.Join(", ", b.ItemCode.Zip(b.AvailableUnits).Where(item => item.First != "").Select(item => item.First + " x " + item.Second))))));

            // No PAN is set here. The read below shows the PAN, which comes from the card.
            _reader.SetCardState(new CardState { AuthorizationDate = DateTime.Today, StatusChangeDate = DateTime.Today, StatusChangeReason = "1", RevocationReason = "" });
            CardState state = _reader.ReadCardState();
            Report("Card state", state == null ? null : string.Format("PAN {0}, authorized {1:MM/dd/yyyy}, status changed {2:MM/dd/yyyy} for reason {3}",
                state.PAN, state.AuthorizationDate, state.StatusChangeDate, state.StatusChangeReason));

            // Read-only: the versions, the reference date and the PAN all come from the card.
            AdminData admin = _reader.ReadAdminData();
            Report("Admin data", admin == null ? null : string.Format("version {0}.{1}, reference date {2:MM/dd/yyyy}, PAN {3}",
                admin.majorVersion, admin.minorVersion, admin.referenceDate, admin.PAN));

            Console.WriteLine("Type a new 4-digit PIN and Enter at each prompt (x cancels):");
            // Assignment asks for the PIN twice. The tests expect entries that differ to fail with
            // "PIN entries did not match.".
            _reader.AssignNewPIN(3);
            Report("Assign PIN", "PIN assigned");
            Console.WriteLine("Type the PIN again to check it:");
            _reader.CheckPIN(3);
            Report("Check PIN", "PIN accepted");

            // After Close, the reader's jobs fail until Initialize is called again.
            _reader.Close();
            Console.WriteLine("Reader closed.");
        }

        /// <summary>
        /// Prints "step: result" only when the reader's last call succeeded and result is not null;
        /// otherwise it prints the reader's LastErrorMessage. For jobs that return nothing, the
        /// caller passes a fixed text, so LastSuccess alone decides.
        /// </summary>
        static void Report(string step, string result)
        {
            Console.WriteLine(_reader.ProcessingResult.LastSuccess && result != null
                ? step + ": " + result
                : step + " failed: " + _reader.ProcessingResult.LastErrorMessage);
        }

        /// <summary>
        /// Builds one CardMessage per reader message ID. Index 0 of each pair is the English text
        /// and index 1 the Spanish, which the tests expect SetLanguage(1) to select.
        /// </summary>
        static List<CardMessage> ReaderMessages()
        {
            var texts = new Dictionary<int, string[]>
            {
                { WIC_Constants.WIC_WELCOME, new[] { "Welcome", "Bienvenido" } },
                { WIC_Constants.WIC_INSERT_CARD, new[] { "Insert Card", "Inserte tarjeta" } },
                { WIC_Constants.WIC_ENTER_PIN, new[] { "Enter PIN", "Ingrese PIN" } },
                { WIC_Constants.WIC_ASSIGN_PIN, new[] { "Assign PIN", "Asigne PIN" } },
                { WIC_Constants.WIC_RE_ENTER_PIN, new[] { "Reenter PIN", "Reingrese PIN" } },
                { WIC_Constants.WIC_PIN_NOT_MATCH, new[] { "PIN Problem", "Problema de PIN" } },
                { WIC_Constants.WIC_PIN_ASSIGNED, new[] { "PIN Assigned", "PIN asignado" } },
                { WIC_Constants.WIC_READING_CARD, new[] { "Reading Card", "Leyendo tarjeta" } },
                { WIC_Constants.WIC_DATA_READ, new[] { "Data Read", "Datos leidos" } },
                { WIC_Constants.WIC_WRITING_DATA, new[] { "Writing Data", "Escribiendo datos" } },
                { WIC_Constants.WIC_DATA_WRITTEN, new[] { "Data Written", "Datos escritos" } },
                { WIC_Constants.WIC_INVALID_PIN, new[] { "Invalid PIN", "PIN invalido" } },
                { WIC_Constants.WIC_PIN_BLOCKED, new[] { "PIN Blocked", "PIN bloqueado" } },
                { WIC_Constants.WIC_TIMEOUT, new[] { "Timed Out", "Tiempo agotado" } }
            };
            // Key holds the same ID as text.
            return texts.Select(t => new CardMessage { Key = t.Key.ToString(), ID = t.Key, EnglishMsg = t.Value[0], SpanishMsg = t.Value[1] }).ToList();
        }

        static Demographics Household()
        {
            // Demographics arrives with its Participants list already holding slots, so the
            // helpers fill them by index rather than adding.
            Demographics demo = new Demographics
            {
                FamilyID = 1001, HeadOfHouseholdFirstName = "Rosa", HeadOfHouseholdLastName = "Lopez",
                FamilyAddress1 = "12 Main St", FamilyCity = "Provo", FamilyState = "UT", FamilyZip = "84601",
                DateOfLastIncomeDetermination = DateTime.Today, ClinicName = "Provo WIC", ClinicPhoneNumber = "8015550100"
            };
            // Fills only the first two participant slots; the rest stay blank and read back with
            // ID 0.
            SetParticipant(demo.Participants[0], 2001, "Rosa", new DateTime(1995, 4, 2), 'F', 'P');
            SetParticipant(demo.Participants[1], 2002, "Ana", new DateTime(2025, 1, 15), 'F', 'I');
            return demo;
        }

        /// <summary>
        /// Fills one existing participant in place. The last name is always "Lopez" and the
        /// certification date is today.
        /// </summary>
        static void SetParticipant(Participant part, long id, string firstName, DateTime birth, char gender, char category)
        {
            part.ParticipantID = id;
            part.FirstName = firstName;
            part.LastName = "Lopez";
            part.DateOfBirth = birth;
            part.Gender = gender;
            part.ProgramCategory = category;
            part.CertificationDate = DateTime.Today;
        }

        /// <summary>
        /// Builds one benefit period holding a single item, with its dates kept as MM/dd/yyyy text.
        /// </summary>
        static BenefitsData Period(DateTime start, string itemCode, string units)
        {
            // EndDate is one month after the start, less one day. A period starting on the 10th
            // ends on the 9th of the next month, and one starting on the 1st ends on the last day
            // of its month.
            BenefitsData period = new BenefitsData
            {
                IssuingSiteID = "00042", IssueDate = DateTime.Today.ToString("MM/dd/yyyy"), IssueTime = "0930",
                StartDate = start.ToString("MM/dd/yyyy"), EndDate = start.AddMonths(1).AddDays(-1).ToString("MM/dd/yyyy")
            };
            // Only the first item slot is filled.
            period.ItemCode[0] = itemCode;
            period.AvailableUnits[0] = units;
            return period;
        }
    }
}
