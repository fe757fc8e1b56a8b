/*
 * Reads and writes WIC card files through a card terminal with a keypad and a small display:
 * food-package benefits, card state, household and participant demographics, and the card PIN.
 * Initialize binds to the first CT-API terminal, hooks card insert and remove events, then
 * connects by trying SAM authentications built from XML-loaded keys until one opens a WicReader
 * session, after which the six file objects are rebuilt on that reader. Each card operation first
 * passes IsReady, which waits for a card and reconnects lazily; writes and card-state reads run on
 * a Task with a 60-second wait that disconnects on timeout. Failures are mostly recorded in
 * ProcessingResult through SetError rather than thrown, and callers inspect that result. Benefits
 * and demographics reads are cached as clones until a write, a disconnect or a card removal clears
 * them.
 */
using EDISDataDefinitions;
using SoliSYSTEMS.SAM;
using SoliSYSTEMS.SCReader;
using SoliSYSTEMS.Utils;
using SoliSYSTEMS.WICReader;
using SoliSYSTEMS.WICReader.WICFiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace EDISCardReaders
{
	/// <summary>
	/// Holds one terminal and at most one card session at a time; the card, reader and file fields
	/// below are replaced on each successful Connect and nulled by Disconnect.
	/// </summary>
	internal class EDISCardReaderCyberJack : IEDISCardReader
	{
		#region Class Variables

		/// <summary>
		/// Shared error sink for every operation: the Last* properties read and write through it
		/// and ClearError resets it, so an operation's outcome is whatever the last SetError or
		/// ClearError left here.
		/// </summary>
		public CardProcessingResult ProcessingResult { get; } = new CardProcessingResult();

		/// <summary>
		/// Card connection from _terminal.Connect; IsReaderConnected treats null as not connected
		/// and calls Connect.
		/// </summary>
		private ICard _wicCard;
		private CTApi_CardTerminal _terminal;
		private CTApi_TerminalHelper _termHelper;
		/// <summary>
		/// Session opened over _wicCard with the first SAM authentication that succeeds; the file
		/// objects below are all built on it.
		/// </summary>
		private WicReader _wicReader;
		/// <summary>
		/// The six file objects are created together by InitializeWICFiles after a session opens,
		/// so they are null until the first successful connection.
		/// </summary>
		private HouseholdDemographics _householdDemographicsFile;
		private ClientDemographics _clientDemographicsFile;
		private ClientImmunizations _clientImmunizationsFile;
		private FoodPackages _foodPackageFile;
		private FoodPackageAccess _foodPackageAccessFile;
		private ClientCertifications _clientCertificationsFile;
		/// <summary>
		/// Display texts looked up by ID in GetText; empty until SetMessages runs, so ShowText
		/// writes nothing before then.
		/// </summary>
		private List<CyberMessage> _cyberMessages = new List<CyberMessage>();
		/// <summary>
		/// Cached clone of the last benefits read; null means no cache, and any write, Connect or
		/// Disconnect clears it.
		/// </summary>
		private List<BenefitsData> _lastReadBenefits;
		private Demographics _lastReadDemographics;
		/// <summary>
		/// 0 selects the English lines of a CyberMessage; any other value selects the Spanish
		/// lines.
		/// </summary>
		private int language;
		/// <summary>
		/// Keypad entry accepts Enter only after exactly this many digits, so PINs are always this
		/// length.
		/// </summary>
		private byte _maxPinLength = 4;
		/// <summary>
		/// BIN, state and key versions are set by SetCyberjackParams and passed to
		/// MPSCAuthentication.AuthenticationsToTry on every Connect.
		/// </summary>
		private string _binNumber;
		private string _stateAbbrev;
		private byte[] _versions;

		#endregion

		#region Public Methods

		/// <summary>
		/// Only resets state; no terminal contact happens until Initialize.
		/// </summary>
		public EDISCardReaderCyberJack()
		{
			ClearError();
			ClearAllLastRead();
			adminMode = false;
		}

		public bool adminMode { get; set; }

		/// <summary>
		/// Prompts twice for a new PIN and writes it with ResetUserSecretCode; the current PIN is
		/// not asked for.
		/// </summary>
		public void AssignNewPIN(int pinAttempts)
		{
			SetError(CheckOrAssignPIN(pinAttempts, false));
		}

		/// <summary>
		/// Verifies the current PIN first; the assign step runs only when the check returned an
		/// empty error message, and the final message is whichever step ran last.
		/// </summary>
		public void ChangePIN(int pinAttempts)
		{
			string result = CheckOrAssignPIN(pinAttempts, true);
			if (string.IsNullOrEmpty(result))
			{
				result = CheckOrAssignPIN(pinAttempts, false);
			}
			SetError(result);
		}

		public void CheckPIN(int pinAttempts)
		{
			SetError(CheckOrAssignPIN(pinAttempts, true));
		}

		/// <summary>
		/// Erases the certification, demographics, immunization, access and household files; the
		/// food packages file is not erased here.
		/// </summary>
		public void ClearAllData()
		{
			ClearAllLastRead();
			_clientCertificationsFile.Erase();
			_clientDemographicsFile.Erase();
			_clientImmunizationsFile.Erase();
			_foodPackageAccessFile.Erase();
			_householdDemographicsFile.Erase();
		}

		/// <summary>
		/// Erases the food package access file, which holds the card-state fields read by
		/// ReadCardStateTask.
		/// </summary>
		public void ClearBenefits()
		{
			_foodPackageAccessFile.Erase();
		}

		public void Close()
		{
			Terminate();
		}

		/// <summary>
		/// Order matters: parameters must be set before Connect uses them, and StartTerminal must
		/// run first because the monitor and Connect both need _terminal. Each step clears the
		/// error before it runs, so the returned message is from the last step that failed, or
		/// empty.
		/// </summary>
		public string Initialize(bool bEngLang, string binNumber = "", string panType = "", string stateAbbrev = "", string ebtMode = "")
		{
			language = bEngLang ? 0 : 1;
			this.SetCyberjackParams(binNumber, stateAbbrev, ebtMode);
			StartTerminal();
			StartTerminalMonitor();
			Connect();

			return LastErrorMessage;
		}

		/// <summary>
		/// Reports only whether at least one CT-API terminal is listed; the out flag is always
		/// false.
		/// </summary>
		public bool IsTerminalOperational(out bool dunzel)
		{
			dunzel = false;

			// Dunzel check phrasing: because the Cyberjack BASIC in the past could not indicate the Dunzel Gear Key prompt for PIN access, the operation would hang
			// However, it may be immaterial now as the PIN prompting is handled before hte Dunzel prompt (SC40 prompts for PIN again after Dunzel entry)

			return CardTerminals.Instance.ListCTAPI().Count > 0;
		}

		/// <summary>
		/// Writes raw text without CyberMessage formatting; display errors are recorded rather than
		/// thrown.
		/// </summary>
		public void Message(string msg)
		{
			try
			{
				if (_termHelper != null)
				{
					_termHelper.WriteDisplay(_terminal, msg);
				}
			}
			catch (Exception ex)
			{
				SetError(ex);
			}
		}

		/// <summary>
		/// Returns null when no card is ready; version strings that do not parse become 0 because
		/// TryParse sets its out value to 0 on failure.
		/// </summary>
		public AdminData ReadAdminData()
		{
			AdminData result = null;

			if (IsReady)
			{
				result = new AdminData();

				int number;

				int.TryParse(_wicReader.MajorVersion, out number) ;
				result.majorVersion = number;
				int.TryParse(_wicReader.MinorVersion, out number);
				result.minorVersion = number;

				result.referenceDate = _wicReader.ReferenceDate.Date;

				result.PAN = PAN;
			}

			return result;
		}

		/// <summary>
		/// A cached result is returned as clones without checking the card; otherwise the card is
		/// read, repaired by DoDataRecovery, checked by VerifyFoodPackage and converted.
		/// </summary>
		public List<BenefitsData> ReadBenefits()
		{
			List<BenefitsData> benefits = null;

			if (HasLastReadBenefits)
			{
				benefits = LastReadBenefits;
			}
			else if (IsReady)
			{
				try
				{
					// Cache is dropped before reading so a failure part-way cannot leave an older
					// list to be returned next time.
					ClearLastReadBenefits();

					ShowReading();

					benefits = new List<BenefitsData>();

					_foodPackageFile.Read();

					// Must follow Read because it works on the loaded records, and it may write
					// repaired records back to the card.
					DoDataRecovery();

					// Throws FoodStructureException for an inconsistent layout; the catch below
					// rethrows that type to the caller instead of recording it.
					VerifyFoodPackage();

					foreach (FoodPackagesRecord foodPack in _foodPackageFile.OrderBy(fp => fp.RecordNumber).ToList())
					{
						// Records numbered above MAX_FOOD_RECS are left out of the returned list.
						if (foodPack.RecordNumber <= EDISCardReader_CyberJack.MAX_FOOD_RECS)
						{
							BenefitsData benefit = new BenefitsData();

							benefit.IssueDate = foodPack.IssuingDate.ToString(EDISCardReader_CyberJack.FORMAT_BENEFIT_DATE);
							benefit.IssueTime = foodPack.IssuingTime.ToString(EDISCardReader_CyberJack.FORMAT_BENEFIT_TIME);
							// Site ID is zero-padded to five digits, e.g. 123 becomes "00123".
							benefit.IssuingSiteID = foodPack.IssuingSiteID.ToString().PadLeft(5, '0');
							benefit.StartDate = foodPack.FirstRedeemDate.ToString(EDISCardReader_CyberJack.FORMAT_BENEFIT_DATE);
							benefit.EndDate = foodPack.EndRedeemDate.ToString(EDISCardReader_CyberJack.FORMAT_BENEFIT_DATE);
							benefit.AvailableUnits.Clear();
							benefit.ItemCode.Clear();

							// Slots are taken in Index order and slots holding DEFAULT_CODE are
							// skipped, so AvailableUnits and ItemCode stay parallel lists of the
							// filled slots.
							foreach (FoodPackageBenefit fpBen in foodPack.Benefits.OrderBy(be => be.Index).ToList())
							{
								if (fpBen.Code != EDISCardReader_CyberJack.DEFAULT_CODE)
								{
									// Units become hundredths without a separator, e.g. 2.5
									// becomes "250"; SetBenefitsTask reverses this.
									benefit.AvailableUnits.Add(ConvertBenefitQuantityToString(fpBen.Units));
									benefit.ItemCode.Add(fpBen.Code);
								}
							}

							benefits.Add(benefit);
						}
					}

					benefits.Sort(new BenefitsDateComparer());

					// The setter stores clones, so changes the caller makes to the returned list
					// do not alter the cache.
					LastReadBenefits = benefits;

					ShowRead();
				}
				catch (Exception ex)
				{
					benefits = null;
					ClearLastReadBenefits();
					// Only FoodStructureException escapes; any other failure is recorded and null
					// is returned.
					if (ex is FoodStructureException)
					{
						throw ex;
					}
					SetError(ex);
				}
			}

			return benefits;
		}

		/// <summary>
		/// Runs the read on a Task with the 60-second limit; on timeout the connection is dropped
		/// and null is returned whatever the task later produces.
		/// </summary>
		public CardState ReadCardState()
		{
			CardState cState = null;

			Task t = new Task(() => { cState = ReadCardStateTask(); });

			if (!RunAndWaitForTask(t))
			{
				cState = null;
			}

			return cState;
		}

		private CardState ReadCardStateTask()
		{
			CardState cState = null;

			if (IsReady)
			{
				try
				{
					ShowReading();

					cState = new CardState();

					_foodPackageAccessFile.Read();

					cState.AuthorizationDate = _foodPackageAccessFile.AuthorizationDate;
					cState.HotListLockDate = _foodPackageAccessFile.HotCardDate;
					cState.StatusChangeDate = _foodPackageAccessFile.GrocerStatusDate;
					// Reason is stored as hexadecimal text, e.g. 26 becomes "1A"; SetCardStateTask
					// parses it back with base 16.
					cState.StatusChangeReason = _foodPackageAccessFile.GrocerStatusReason.ToString("X");
					cState.RevocationReason = _foodPackageAccessFile.HotCardReason;
					cState.PAN = PAN;

					ShowRead();
				}
				catch (Exception ex)
				{
					cState = null;
					SetError(ex);
				}
			}

			return cState;
		}

		public void Release()
		{
			Terminate();
		}

		public void SetLanguage(int langCode)
		{
			language = langCode;
		}

		public bool SetCardState(CardState cstate)
		{
			bool success = false;

			Task t = new Task(() => { success = SetCardStateTask(cstate); });

			if (!RunAndWaitForTask(t))
			{
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Returns true only after Update completes; any exception is recorded and false is
		/// returned.
		/// </summary>
		private bool SetCardStateTask(CardState cstate)
		{
			bool success = false;

			if (IsReady)
			{
				try
				{
					ShowWriting();

					// Erase and ClearCache together make the file start blank, so only the fields
					// set below are written.
					_foodPackageAccessFile.Erase();
					_foodPackageAccessFile.ClearCache();

					_foodPackageAccessFile.AuthorizationDate = cstate.AuthorizationDate;
					_foodPackageAccessFile.HotCardDate = cstate.HotListLockDate;
					_foodPackageAccessFile.GrocerStatusDate = cstate.StatusChangeDate;
					// Parses the hexadecimal text from ReadCardState; text that is not valid hex
					// or exceeds FFFF throws and is recorded by the catch.
					_foodPackageAccessFile.GrocerStatusReason = Convert.ToUInt16(cstate.StatusChangeReason, 16);
					_foodPackageAccessFile.HotCardReason = cstate.RevocationReason;

					_foodPackageAccessFile.Update();

					ShowWritten();
					success = true;
				}
				catch (Exception ex)
				{
					SetError(ex);
				}
			}

			return success;
		}

		/// <summary>
		/// Replaces the whole message set, then shows the welcome text in the new language lines;
		/// the return value is always empty.
		/// </summary>
		public string SetMessages(List<CardMessage> msgs)
		{
			_cyberMessages.Clear();

			foreach (var msg in msgs)
			{
				_cyberMessages.Add(new CyberMessage(msg));
			}

			ClearDisplay();

			return string.Empty;
		}

		/// <summary>
		/// Same caching pattern as ReadBenefits: a cached result is returned as a clone without
		/// touching the card.
		/// </summary>
		public Demographics ReadDemographics()
		{
			Demographics demo = null;

			if (HasLastReadDemographics)
			{
				demo = LastReadDemographics;
			}
			else if (IsReady)
			{
				try
				{
					ClearLastReadDemographics();

					ShowReading();

					demo = new Demographics();

					_householdDemographicsFile.Read();
					_clientDemographicsFile.Read();
					_clientCertificationsFile.Read();

					#region Clinic

					demo.ClinicAddress1 = _householdDemographicsFile.LocalAgencyAddress1;
					demo.ClinicAddress2 = _householdDemographicsFile.LocalAgencyAddress2;
					demo.ClinicCity = _householdDemographicsFile.LocalAgencyCity;
					demo.ClinicName = _householdDemographicsFile.LocalAgencyName;
					demo.ClinicOfficialName = _householdDemographicsFile.LocalAgencyName2;
					demo.ClinicPhoneNumber = _householdDemographicsFile.LocalAgencyPhone.ToString();
					demo.ClinicState = _householdDemographicsFile.LocalAgencyState;
					demo.ClinicZip = _householdDemographicsFile.LocalAgencyZipCode.ToString();

					#endregion

					#region Family

					demo.DateOfLastIncomeDetermination = _householdDemographicsFile.IncomeDate;

					demo.FamilyAddress1 = _householdDemographicsFile.Address1;
					demo.FamilyAddress2 = _householdDemographicsFile.Address2;
					demo.FamilyCity = _householdDemographicsFile.City;
					// Converting the unsigned card value to long throws for values above
					// long.MaxValue; the catch then records it and returns null.
					demo.FamilyID = Convert.ToInt64(_householdDemographicsFile.HouseholdID);
					demo.FamilyMailingAddress1 = _householdDemographicsFile.MailingAddress;
					demo.FamilyMailingCity = _householdDemographicsFile.MailingCity;
					demo.FamilyMailingZip = _householdDemographicsFile.MailingZipCode.ToString();
					demo.FamilyState = _householdDemographicsFile.State;
					demo.FamilyZip = _householdDemographicsFile.ZipCode.ToString();

					demo.HeadOfHouseholdFirstName = _householdDemographicsFile.FirstName;
					demo.HeadOfHouseholdLastName = _householdDemographicsFile.LastName;
					demo.HeadOfHouseholdMiddleInitial = _householdDemographicsFile.MiddleName;

					// Card records map to participants by RecordNumber minus one, e.g. record 1
					// fills Participants[0]; records beyond the list's current count are ignored.
					foreach (ClientDemographicsRecord clientDemo in _clientDemographicsFile)
					{
						int partNum = clientDemo.RecordNumber - 1;
						if (partNum < demo.Participants.Count)
						{
							Participant part = demo.Participants[partNum];
							part.ParticipantID = Convert.ToInt64(clientDemo.IDNumber);
							part.LastName = clientDemo.LastName;
							part.FirstName = clientDemo.FirstName;
							part.MiddleInitial = clientDemo.MiddleName;
							part.DateOfBirth = clientDemo.DateOfBirth;
							// A one-character string becomes that char; null or any other length
							// becomes '\0'.
							part.Gender = (clientDemo.Gender == null || clientDemo.Gender.Length != 1 ? '\0' : Convert.ToChar(clientDemo.Gender));
						}
					}

					foreach (ClientCertificationsRecord clientCert in _clientCertificationsFile)
					{
						int partNum = clientCert.RecordNumber - 1;
						if (partNum < demo.Participants.Count)
						{
							Participant part = demo.Participants[partNum];
							part.RiskFactor1 = clientCert.NutritionRisk1;
							part.RiskFactor2 = clientCert.NutritionRisk2;
							part.RiskFactor3 = clientCert.NutritionRisk3;

							part.FoodPackage = clientCert.FoodPackage;

							part.ExpirationDate = clientCert.RxExpirationDate;
							part.CertificationDate = clientCert.CertificationDate;
							part.EndDate = clientCert.CertificationExpirationDate;

							part.Height = clientCert.Height;
							part.Weight = clientCert.Weight;
							part.Hematocrit = clientCert.HCT;
							part.Hemoglobin = clientCert.HGB;
							part.MedicalMeasurementDate = clientCert.MeasureDate;
							part.ProgramCategory = (clientCert.Category == null || clientCert.Category.Length != 1 ? '\0' : Convert.ToChar(clientCert.Category));
							part.Priority = (clientCert.PriorityCode == null || clientCert.PriorityCode.Length != 1 ? '\0' : Convert.ToChar(clientCert.PriorityCode));
						}
					}

					#endregion

					LastReadDemographics = demo;

					ShowRead();
				}
				catch (Exception ex)
				{
					ClearLastReadDemographics();
					demo = null;
					SetError(ex);
				}
			}

			return demo;
		}

		/// <summary>
		/// Runs the write on a Task with the 60-second limit; a timeout returns false.
		/// </summary>
		public bool WriteDemographics(Demographics demo)
		{
			bool success = false;

			Task t = new Task(() => { success = WriteDemographicsTask(demo); });

			if (!RunAndWaitForTask(t))
			{
				success = false;
			}

			return success;
		}

		private bool WriteDemographicsTask(Demographics demo)
		{
			bool success = false;

			if (IsReady)
			{
				try
				{
					ShowWriting();

					// Cache is dropped first so the next ReadDemographics reads back what is on
					// the card.
					ClearLastReadDemographics();

					// Erasing and clearing the caches makes any field not set below stay blank
					// instead of keeping older card values.
					_householdDemographicsFile.Erase();
					_clientDemographicsFile.Erase();
					_clientCertificationsFile.Erase();

					_householdDemographicsFile.ClearCache();
					_clientDemographicsFile.ClearCache();
					_clientCertificationsFile.ClearCache();

					#region Clinic

					_householdDemographicsFile.LocalAgencyAddress1 = demo.ClinicAddress1 ?? string.Empty;
					_householdDemographicsFile.LocalAgencyAddress2 = demo.ClinicAddress2 ?? string.Empty;
					_householdDemographicsFile.LocalAgencyCity = demo.ClinicCity ?? string.Empty;
					_householdDemographicsFile.LocalAgencyName = demo.ClinicName ?? string.Empty;
					_householdDemographicsFile.LocalAgencyName2 = demo.ClinicOfficialName ?? string.Empty;

					ulong lcUlongVal;
					// Phone is written only if the text parses as an unsigned number, e.g.
					// "555-1234" fails and the field stays blank.
					if (ulong.TryParse(demo.ClinicPhoneNumber, out lcUlongVal))
					{
						_householdDemographicsFile.LocalAgencyPhone = lcUlongVal;
					}

					_householdDemographicsFile.LocalAgencyState = demo.ClinicState ?? string.Empty;

					if (ulong.TryParse(demo.ClinicZip, out lcUlongVal))
					{
						_householdDemographicsFile.LocalAgencyZipCode = lcUlongVal;
					}

					#endregion

					#region Family

					// Dates are written only when IsValidDate accepts them; otherwise the erased
					// value stays.
					if (IsValidDate(demo.DateOfLastIncomeDetermination))
					{
						_householdDemographicsFile.IncomeDate = demo.DateOfLastIncomeDetermination.Date;
					}
					_householdDemographicsFile.Address1 = demo.FamilyAddress1 ?? string.Empty;
					_householdDemographicsFile.Address2 = demo.FamilyAddress2 ?? string.Empty;
					_householdDemographicsFile.City = demo.FamilyCity ?? string.Empty;
					// A negative FamilyID makes this conversion throw; the catch records it and
					// the method returns false.
					_householdDemographicsFile.HouseholdID = Convert.ToUInt64(demo.FamilyID);
					_householdDemographicsFile.MailingAddress = demo.FamilyMailingAddress1 ?? string.Empty;
					_householdDemographicsFile.MailingCity = demo.FamilyMailingCity ?? string.Empty;

					if (ulong.TryParse(demo.FamilyMailingZip, out lcUlongVal))
					{
						_householdDemographicsFile.MailingZipCode = lcUlongVal;
					}

					_householdDemographicsFile.State = demo.FamilyState ?? string.Empty;

					if (ulong.TryParse(demo.FamilyZip, out lcUlongVal))
					{
						_householdDemographicsFile.ZipCode = lcUlongVal;
					}

					_householdDemographicsFile.FirstName = demo.HeadOfHouseholdFirstName ?? string.Empty;
					_householdDemographicsFile.LastName = demo.HeadOfHouseholdLastName ?? string.Empty;
					_householdDemographicsFile.MiddleName = demo.HeadOfHouseholdMiddleInitial ?? string.Empty;

					// Loops over the card's records, not the participants, so participants beyond
					// the file's record count are not written.
					foreach (ClientDemographicsRecord clientDemo in _clientDemographicsFile)
					{
						int partNum = clientDemo.RecordNumber - 1;
						if (partNum < demo.Participants.Count)
						{
							Participant part = demo.Participants[partNum];
							clientDemo.IDNumber = Convert.ToUInt64(part.ParticipantID);
							clientDemo.LastName = part.LastName ?? string.Empty;
							clientDemo.FirstName = part.FirstName ?? string.Empty;
							clientDemo.MiddleName = part.MiddleInitial ?? string.Empty;
							if (IsValidDate(part.DateOfBirth))
							{
								clientDemo.DateOfBirth = part.DateOfBirth.Date;
							}
							clientDemo.Gender = part.Gender.ToString();
						}
					}

					foreach (ClientCertificationsRecord clientCert in _clientCertificationsFile)
					{
						int partNum = clientCert.RecordNumber - 1;
						if (partNum < demo.Participants.Count)
						{
							Participant part = demo.Participants[partNum];
							clientCert.NutritionRisk1 = part.RiskFactor1 ?? string.Empty;
							clientCert.NutritionRisk2 = part.RiskFactor2 ?? string.Empty;
							clientCert.NutritionRisk3 = part.RiskFactor3 ?? string.Empty;

							clientCert.FoodPackage = part.FoodPackage ?? string.Empty;

							if (IsValidDate(part.ExpirationDate))
							{
								clientCert.RxExpirationDate = part.ExpirationDate.Date;
							}
							if (IsValidDate(part.CertificationDate))
							{
								clientCert.CertificationDate = part.CertificationDate.Date;
							}
							if (IsValidDate(part.EndDate))
							{
								clientCert.CertificationExpirationDate = part.EndDate.Date;
							}

							// Each conversion to UInt16 throws for values outside 0 to 65535,
							// which aborts the write through the catch.
							clientCert.Height = Convert.ToUInt16(part.Height);
							clientCert.Weight = Convert.ToUInt16(part.Weight);
							clientCert.HCT = Convert.ToUInt16(part.Hematocrit);
							clientCert.HGB = Convert.ToUInt16(part.Hemoglobin);

							if (IsValidDate(part.MedicalMeasurementDate))
							{
								clientCert.MeasureDate = part.MedicalMeasurementDate.Date;
							}
							clientCert.Category = part.ProgramCategory.ToString();
							clientCert.PriorityCode = part.Priority.ToString();
						}
					}

					#endregion

					// Each Update commits the fields set above for that file.
					_householdDemographicsFile.Update();
					_clientDemographicsFile.Update();
					_clientCertificationsFile.Update();

					ShowWritten();

					success = true;
				}
				catch (Exception ex)
				{
					SetError(ex);
				}
			}

			return success;
		}

		/// <summary>
		/// Gives no return value; the outcome, including a timeout, is only in ProcessingResult.
		/// </summary>
		public void SetBenefits(List<BenefitsData> benefits)
		{
			Task t = new Task(() => { SetBenefitsTask(benefits); });

			RunAndWaitForTask(t);
		}

		private void SetBenefitsTask(List<BenefitsData> benefits)
		{
			if (IsReady)
			{
				try
				{
					ShowWriting();

					// Must run before Erase, because it reads the current benefits from the card
					// to merge with the new ones; a failed read throws and stops the write.
					List<BenefitsData> combinedData = CombineBenefitsToIssue(benefits);

					_foodPackageFile.Erase();
					_foodPackageFile.ClearCache();

					ClearLastReadBenefits();

					// Records are filled in RecordNumber order with the merged periods, which
					// CombineBenefitsToIssue has already put in start-date order.
					List<FoodPackagesRecord> cardFoodPackages = _foodPackageFile.OrderBy(rec => rec.RecordNumber).ToList();

					int foodPackNum = 0;
					foreach (BenefitsData bene in combinedData)
					{
						DateTime issueDate, startDate, endDate;
						TimeSpan issueTime;
						// A period is written only while records remain, its dates parse and are
						// valid, and its end date plus one day is not before now; e.g. a period
						// ending yesterday gives today at midnight, which is earlier than now, so
						// it is skipped. A skipped period does not use up a record.
						if ((foodPackNum < cardFoodPackages.Count)
							&& IsValidDate(bene.IssueDate, out issueDate)
							&& IsValidDate(bene.StartDate, out startDate)
							&& IsValidDate(bene.EndDate, out endDate)
							&& IsValidTime(bene.IssueTime, out issueTime)
							&& (endDate.AddDays(1) >= DateTime.Now))
						{
							FoodPackagesRecord foodPackRec = cardFoodPackages[foodPackNum];
	
							foodPackRec.IssuingDate = issueDate;
							foodPackRec.IssuingTime = issueTime;
							foodPackRec.FirstRedeemDate = startDate;
							foodPackRec.EndRedeemDate = endDate;

							uint lcUIntVal;
							if (uint.TryParse(bene.IssuingSiteID, out lcUIntVal))
							{
								foodPackRec.IssuingSiteID = lcUIntVal;
							}

							List<FoodPackageBenefit> foodBenefits = foodPackRec.Benefits.OrderBy(ben => ben.Index).ToList();
							int nextBenIndex = 0;
							// Lines with empty units or code are skipped without using a slot, so
							// filled slots are packed from the first one; lines beyond the
							// record's slot count are dropped.
							for (int j = 0; j < bene.AvailableUnits.Count; ++j)
							{
								if ((nextBenIndex < foodBenefits.Count) 
									&& !string.IsNullOrEmpty(bene.AvailableUnits[j]) && !string.IsNullOrEmpty(bene.ItemCode[j]))
								{
									FoodPackageBenefit fpb = foodBenefits[nextBenIndex];
									// Reverses ConvertBenefitQuantityToString: "250" becomes 2.50.
									fpb.Units = ConvertBenefitQuantityToDecimal(bene.AvailableUnits[j]);
									// Code is split as two category and three subcategory
									// characters, e.g. "12345" gives "12" and "345".
									fpb.CategoryCode = GetCategoryFromCatSubcatCode(bene.ItemCode[j]);
									fpb.SubcategoryCode = GetSubCategoryFromCatSubcatCode(bene.ItemCode[j]);
									++nextBenIndex;
								}
							}

							++foodPackNum;
						}
					}
					// One Update writes every record changed above.
					_foodPackageFile.Update();
					ShowWritten();
				}
				catch (Exception ex)
				{
					SetError(ex);
				}
			}
		}

		#endregion // public methods

		#region Private Methods

		#region Connection/Communication Methods

		/// <summary>
		/// Takes the first listed terminal; an empty list throws, which is recorded, and _terminal
		/// keeps its earlier value.
		/// </summary>
		private void StartTerminal()
		{
			try
			{
				ClearError();
				_terminal = CardTerminals.Instance.ListCTAPI()[0];
			}
			catch (Exception ex)
			{
				SetError(ex);
			}
		}

		/// <summary>
		/// Disconnects both functional units, then disposes the terminal and the shared
		/// CardTerminals instance.
		/// </summary>
		private void StopTerminal()
		{
			try
			{
				ClearError();
				if (_terminal != null)
				{
					_terminal.Disconnect(CTAPI_FUNCTIONAL_UNIT.PCSC_FUNCTIONAL_UNIT_SCS);
					_terminal.Disconnect(CTAPI_FUNCTIONAL_UNIT.PCSC_FUNCTIONAL_UNIT_BCS);
					_terminal.Dispose();
					CardTerminals.Instance.Dispose();
					_terminal = null;
				}
			}
			catch (Exception ex)
			{
				SetError(ex);
			}
		}

		/// <summary>
		/// Stopping first removes any earlier handlers so a repeated Initialize does not subscribe
		/// them twice. Without a monitor the terminal is dropped, so Connect then reports no
		/// connection.
		/// </summary>
		private void StartTerminalMonitor()
		{
			try
			{
				ClearError();
				SCMonitor monitor = null;
				StopTerminalMonitor();
				if (_terminal != null)
				{
					monitor = _terminal.Monitor;
					_termHelper = new CTApi_TerminalHelper();
					if (monitor != null)
					{
						monitor.CardInserted += Monitor_CardInserted;
						monitor.CardRemoved += Monitor_CardRemoved;
						monitor.Start();
					}
					else
					{
						SetError(EDISCardReader_CyberJack.CR_TERMINAL_NO_START);
						_terminal = null;
					}
				}
			}
			catch (Exception ex)
			{
				SetError(ex);
			}
		}

		/// <summary>
		/// Cancels the monitor before removing the handlers; does nothing when no terminal is held.
		/// </summary>
		private void StopTerminalMonitor()
		{
			SCMonitor monitor = null;
			if (_terminal != null)
			{
				monitor = _terminal.Monitor;
				if (monitor != null)
				{
					monitor.Cancel();
					monitor.CardInserted -= Monitor_CardInserted;
					monitor.CardRemoved -= Monitor_CardRemoved;
				}
			}
		}

		/// <summary>
		/// Clears the caches, then closes the session before disconnecting the card; both fields
		/// end null even when closing throws.
		/// </summary>
		private void Disconnect()
		{
			ClearAllLastRead();
			try
			{
				if (_wicReader != null)
				{
					_wicReader.CloseSession(true);
					_wicReader = null;
				}
				if (_wicCard != null)
				{
					_wicCard.Disconnect();
					_wicCard = null;
				}
			}
			catch (Exception ex)
			{
				SetError(ex);
				_wicReader = null;
				_wicCard = null;
			}
		}

		/// <summary>
		/// Connects to the card, then walks the authentications lazily, building a new WicReader
		/// for each and stopping at the first whose OpenSession succeeds. Each attempt clears the
		/// error first, so after the loop LastException is set only when the last attempt failed;
		/// that is thrown to the outer catch, which disconnects and records it.
		/// </summary>
		private void Connect()
		{
			ClearAllLastRead();
			ClearError();
			if (_terminal != null)
			{
				if (_terminal.CardIsPresent())
				{
					_wicCard = null;
					_wicReader = null;
					try
					{
						_wicCard = _terminal.Connect();

						bool authFound = false;
						foreach (var auth in MPSCAuthentication.AuthenticationsToTry(_terminal, _binNumber, _stateAbbrev, _versions))
						{
							authFound = true;
							ClearError();
							_wicReader = new WicReader(_wicCard);
							try
							{
								_wicReader.OpenSession(auth);
								InitializeWICFiles();
								break;
							}
							catch (Exception ex2)
							{
								SetError(ex2);
							}
						}
						if (LastException != null)
						{
							throw LastException;
						}
						// No key applied to this state, so nothing was tried; the card is dropped
						// and the no-valid-terminal error recorded.
						if (!authFound)
						{
							Disconnect();
							SetError(EDISCardReader_CyberJack.CR_TERMINAL_NO_VAILD);
						}
					}
					catch (Exception ex)
					{
						Disconnect();
						SetError(ex);
					}
				}
			}
			else
			{
				SetError(EDISCardReader_CyberJack.CR_TERMINAL_NO_CONNECT);
			}
		}

		/// <summary>
		/// If no card is present it shows the insert-card text and waits up to TIMEOUT_MS for one;
		/// a found card releases the display, a timeout shows the centered timeout text, and any
		/// exception counts as absent.
		/// </summary>
		private bool IsCardPresent
		{
			get
			{
				bool present = false;
				if (_terminal != null)
				{
					try
					{
						present = _terminal.CardIsPresent();
						if (!present)
						{
							this.ShowText(WIC_Constants.WIC_INSERT_CARD);
							present = _terminal.WaitForCardPresent(EDISCardReader_CyberJack.TIMEOUT_MS, this.GetText(WIC_Constants.WIC_INSERT_CARD));
						}
						if (present)
						{
							ResetDisplay();
						}
						else
						{
							ShowText(WIC_Constants.WIC_TIMEOUT, 2, CyberMessage.Justification.jCenter);
						}
					}
					catch
					{
						present = false;
					}
				}

				return present;
			}
		}

		/// <summary>
		/// Connects lazily when no card connection is held, so reading this property can open a
		/// session.
		/// </summary>
		private bool IsReaderConnected
		{
			get
			{
				bool connected = false;
				try
				{
					if (_wicCard == null)
					{
						Connect();
					}
					connected = _wicCard != null;
				}
				catch (Exception ex)
				{
					SetError(ex);
				}

				return connected;
			}
		}

		/// <summary>
		/// Clears the error first, so every card operation starts with a clean result; it may block
		/// up to TIMEOUT_MS waiting for a card and may reconnect. The no-card and no-connection
		/// errors tell the two failure points apart.
		/// </summary>
		private bool IsReady
		{
			get
			{
				ClearError();

				bool ready = IsCardPresent;

				if (!ready)
				{
					SetError(EDISCardReader_CyberJack.CR_SESSION_NO_CARD);
				}
				else
				{
					ready = IsReaderConnected;
					if (!ready)
					{
						SetError(EDISCardReader_CyberJack.CR_SESSION_NO_CONNECT);
					}
					else
					{
						ClearError();
					}
				}
			
				return ready;
			}
		}

		/// <summary>
		/// Every file object is bound to the current _wicReader, so this must run again after each
		/// new session.
		/// </summary>
		private void InitializeWICFiles()
		{
			_householdDemographicsFile = new HouseholdDemographics(_wicReader);
			_clientDemographicsFile = new ClientDemographics(_wicReader);
			_clientImmunizationsFile = new ClientImmunizations(_wicReader);
			_foodPackageFile = new FoodPackages(_wicReader);
			_foodPackageAccessFile = new FoodPackageAccess(_wicReader);
			_clientCertificationsFile = new ClientCertifications(_wicReader);
		}

		/// <summary>
		/// Housekeeping on card removal
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="cardStatus"></param>
		private void Monitor_CardRemoved(object sender, CardStatusEventArgs cardStatus)
		{
			// Disconnect also clears both caches, so the next read comes from whichever card is
			// inserted next.
			Disconnect();

			this.ShowText(WIC_Constants.WIC_INSERT_CARD);
		}

		/// <summary>
		/// Housekeeping on card insertion
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="cardStatus"></param>
		private void Monitor_CardInserted(object sender, CardStatusEventArgs cardStatus)
		{
			if (!IsReaderConnected)
			{
				Connect();
			}

			ClearDisplay();
		}

		/// <summary>
		/// Run a card access task with a time-out. If the timeout occurs, reset the card reader connection and return false; otherwise return true
		/// </summary>
		/// <param name="taskToWait"></param>
		/// <returns></returns>
		private bool RunAndWaitForTask(Task taskToWait)
		{
			bool success = true;

			taskToWait.Start();
			if (!taskToWait.Wait(60000))
			{
				SetError(EDISCardReader_CyberJack.CR_NO_RESPONSE);
				try
				{
					Disconnect();
				}
				catch { }

				success = false;
			}

			return success;
		}

		/// <summary>
		/// Uses the fifth record in enumeration order as a recovery copy. When the recovery flag is
		/// set, its benefits are copied into the first record numbered below 5 with the same redeem
		/// dates and the flag is cleared; afterwards the copy is always reset to an empty entry.
		/// </summary>
		private void DoDataRecovery()
		{
			FoodPackagesRecord sourceRec = _foodPackageFile.ElementAt(4);

			if (_foodPackageFile.DataRecoveryFlagChecked())
			{
				foreach (FoodPackagesRecord destRec in _foodPackageFile)
				{
					if ((destRec.RecordNumber < 5) 
						&& (destRec.FirstRedeemDate.Equals(sourceRec.FirstRedeemDate)) && (destRec.EndRedeemDate.Equals(sourceRec.EndRedeemDate)))
					{
						foreach (FoodPackageBenefit sourceBenefit in sourceRec.Benefits)
						{
							// Benefit Index is one-based, so Index 1 maps to ElementAt(0).
							destRec.Benefits.ElementAt(sourceBenefit.Index - 1).CategoryCode = sourceBenefit.CategoryCode;
							destRec.Benefits.ElementAt(sourceBenefit.Index - 1).SubcategoryCode = sourceBenefit.SubcategoryCode;
							destRec.Benefits.ElementAt(sourceBenefit.Index - 1).Units = sourceBenefit.Units;
						}
						destRec.Update();
						break;
					}
				}
				_foodPackageFile.UncheckDataRecoveryFlag(true);
			}

			// make sure that record 5 has no invalid date or benefit items
			bool update = false;
			// Each field is compared before being set so the record is only written back when
			// something differed.
			if (!sourceRec.EndRedeemDate.Equals(_wicReader.ReferenceDate))
			{
				sourceRec.EndRedeemDate = _wicReader.ReferenceDate;
				update = true;
			}
			if (!sourceRec.FirstRedeemDate.Equals(_wicReader.ReferenceDate))
			{
				sourceRec.FirstRedeemDate = _wicReader.ReferenceDate;
				update = true;
			}
			if (!sourceRec.IssuingDate.Equals(_wicReader.ReferenceDate))
			{
				sourceRec.IssuingDate = _wicReader.ReferenceDate;
				update = true;
			}
			if (!sourceRec.IssuingSiteID.Equals(0u))
			{
				sourceRec.IssuingSiteID = 0;
				update = true;
			}
			if (!sourceRec.IssuingTime.Ticks.Equals(0))
			{
				sourceRec.IssuingTime = new TimeSpan(0);
				update = true;
			}
			foreach (FoodPackageBenefit sourceBenefit in sourceRec.Benefits)
			{
				// An empty slot is category "00", subcategory "000" and zero units.
				if ((sourceBenefit.CategoryCode != "00") || (sourceBenefit.SubcategoryCode != "000") || (sourceBenefit.Units != 0))
				{
					sourceBenefit.CategoryCode = "00";
					sourceBenefit.SubcategoryCode = "000";
					sourceBenefit.Units = 0;
					update = true;
				}
			}
			if (update)
			{
				sourceRec.Update();
			}
		}


		/// <summary>
		/// StopTerminal runs last because every earlier step uses _terminal.
		/// </summary>
		private void Terminate()
		{
			ResetDisplay();
			StopTerminalMonitor();
			Disconnect();
			StopTerminal();
		}
		#endregion // Connection/Communication Methods

		/// <summary>
		/// BIN must be exactly six digits, e.g. "60012" (five digits) falls back to DEFAULT_BIN; an
		/// empty state falls back to DEFAULT_STATE.
		/// </summary>
		private void SetCyberjackParams(string binNumber = "", string stateAbbrev = "", string ebtMode = "")
		{
			_binNumber = binNumber;
			uint badNum;
			if (string.IsNullOrEmpty(_binNumber) || (_binNumber.Length != 6) || !uint.TryParse(_binNumber, out badNum))
			{
				_binNumber = EDISCardReader_CyberJack.DEFAULT_BIN;
			}

			_stateAbbrev = stateAbbrev.ToUpper();
			if (string.IsNullOrEmpty(_stateAbbrev))
			{
				_stateAbbrev = EDISCardReader_CyberJack.DEFAULT_STATE;
			}

			_versions = GetVersions(ebtMode);
		}

		/// <summary>
		/// Mode is case-insensitive: test gives version 0, production gives 1, training tries both,
		/// and any other text gives 0. Each version becomes one key slot in
		/// CreateNewAuthentication.
		/// </summary>
		private byte[] GetVersions(string ebtMode)
		{
			switch (ebtMode.ToUpper())
			{
				case EDISCardReader_CyberJack.EBTMODE_TEST:
					return new byte[1] { 0 };
				case EDISCardReader_CyberJack.EBTMODE_PROD:
					return new byte[] { 1 };
				case EDISCardReader_CyberJack.EBTMODE_TRAIN:
					return new byte[] { 0, 1 };
				default:
					return new byte[1] { 0 };
			}
		}

		/// <summary>
		/// Builds the set of start dates from current card periods, adds new start dates and
		/// removes those marked for deletion, then returns one period per date in ascending order,
		/// preferring the new data. E.g. card periods start on days A and B, input deletes B and
		/// adds C: the result is the card's A period and the new C period.
		/// </summary>
		private List<BenefitsData> CombineBenefitsToIssue(List<BenefitsData> benefits)
		{
			List<BenefitsData> compareBenefits = new List<BenefitsData>();

			List<DateTime> startDates = new List<DateTime>();
			List<BenefitsData> existingBenefits = ReadBenefits();
			if (existingBenefits == null)
			{
				// ReadBenefits returns null when no card is ready or the read failed; throwing
				// here aborts SetBenefitsTask before anything is erased.
				throw LastException ?? new Exception(LastErrorMessage);
			}

			foreach (BenefitsData bEx in existingBenefits)
			{
				DateTime eDate, sDate;
				if (IsValidDate(bEx.EndDate, out eDate) && IsValidDate(bEx.StartDate, out sDate) )  // not bothering if date not found, no way to delete a benefit interval
				{
					if (eDate.Date.AddDays(1) >= DateTime.Now)  // ignore benefits that ended earlier than today
					{
						startDates.Add(sDate.Date);
					}
				}
			}

			foreach (BenefitsData bNew in benefits)
			{
				DateTime sDate;
				if (IsValidDate(bNew.StartDate, out sDate))
				{
					bool delete = false;
					// An entry with exactly one item code of "1" marks its start date for deletion
					// instead of issuing it.
					if (bNew.ItemCode.Count == 1)
					{
						if (bNew.ItemCode[0] == "1")  // deletion indicator
						{
							delete = true;
						}
					}
					// Deleting a date not present is ignored, and a new date already present is
					// not added twice.
					if (delete && startDates.Contains(sDate.Date))
					{
						startDates.Remove(sDate.Date);
					}
					else if (!delete && !startDates.Contains(sDate.Date))
					{
						startDates.Add(sDate.Date);
					}
				}
			}

			// add benefit intervals from earliest to latest
			startDates = startDates.OrderBy(sd => sd).ToList();
			foreach (DateTime startDate in startDates)
			{
				// New data wins for a date; the card's period is used only when no new entry has
				// that start date.
				BenefitsData bNew = benefits.Find(bene => ValidateForDate(startDate, bene));
				if (bNew != null)
				{
					compareBenefits.Add(bNew);
				}
				else
				{
					BenefitsData bOld = existingBenefits.Find(bEx => ValidateForDate(startDate, bEx));
					if (bOld != null)
					{
						compareBenefits.Add(bOld);
					}
				}
			}

			return compareBenefits;
		}

		private bool ValidateForDate(DateTime startDate, BenefitsData bene)
		{
			bool isValidForDate = false;
			DateTime testDate;
			if (IsValidDate(bene.StartDate, out testDate) && testDate.Date == startDate.Date)
			{
				isValidForDate = true;
			}

			return isValidForDate;
		}

		/// <summary>
		/// ClearError also wipes any stored exception, so LastSuccess is true only when err is
		/// empty; SetError("") marks success.
		/// </summary>
		private void SetError(string err = "", string result = "")
		{
			ClearError();
			LastErrorMessage = err;
			LastResult = result;
			LastSuccess = ((LastException == null) && string.IsNullOrEmpty(LastErrorMessage));
		}

		/// <summary>
		/// The message comes from the exception; SetError(null) marks success.
		/// </summary>
		private void SetError(Exception err = null, string result = "")
		{
			ClearError();
			LastException = err;
			if (err != null)
			{
				LastErrorMessage = err.Message;
			}
			LastResult = result;
			LastSuccess = ((LastException == null) && string.IsNullOrEmpty(LastErrorMessage));
		}

		/// <summary>
		/// Formats with two decimals, then removes the point: 2.5 gives "2.50" then "250", and 12
		/// gives "1200".
		/// </summary>
		private string ConvertBenefitQuantityToString(decimal quantity)
		{
			return quantity.ToString("0.00").Replace(".", "");
		}

		private decimal ConvertBenefitQuantityToDecimal(string quantity)
		{
			return (Convert.ToDecimal(quantity) / 100M);
		}

		/// <summary>
		/// Codes shorter than five characters are right-padded with zeros, e.g. "12" becomes
		/// "12000", giving category "12" and subcategory "000"; characters after the fifth are
		/// ignored.
		/// </summary>
		public static string GetCategoryFromCatSubcatCode(string code)
		{
			if (code.Length < 5)
			{
				code = code.PadRight(5, '0');
			}
			return code.Substring(0, 2);
		}
		public static string GetSubCategoryFromCatSubcatCode(string code)
		{
			if (code.Length < 5)
			{
				code = code.PadRight(5, '0');
			}
			return code.Substring(2, 3);
		}

		/// <summary>
		/// Bytes become hex text without dashes, left-padded to 16 and cut to the last 16
		/// characters, e.g. 10 bytes give 20 characters of which the first 4 are dropped. Any
		/// failure, such as no session, yields an empty string.
		/// </summary>
		private string PAN
		{
			get
			{
				string panString = string.Empty;
				try
				{
					panString = BitConverter.ToString(_wicReader.PAN).Replace("-", "").PadLeft(16, '0');
					panString = panString.Substring(panString.Length - 16);
				}
				catch { }

				return panString;
			}
		}

		#region Display Text and Strings

		/// <summary>
		/// Returns empty when no message with this ID has been set.
		/// </summary>
		private string GetText(int id, int maxLines = 2, CyberMessage.Justification just = CyberMessage.Justification.jLeft)
		{
			string msg = string.Empty;
			if ((_cyberMessages != null) && _cyberMessages.Exists(cm => cm.ID == id))
			{
				CyberMessage cyberMsg = _cyberMessages.Find(cm => cm.ID == id);
				msg = cyberMsg.GetDisplayText(language, maxLines, just);
			}
			return msg;
		}

		/// <summary>
		/// Writes nothing when the text is empty or the terminal is missing; display errors are
		/// swallowed.
		/// </summary>
		private void ShowText(int id, int maxLines = 2, CyberMessage.Justification just = CyberMessage.Justification.jLeft)
		{
			try
			{
				if ((_terminal != null) && (_termHelper != null))
				{
					string msg = GetText(id, maxLines, just);
					if (!string.IsNullOrEmpty(msg))
					{
						_termHelper.WriteDisplay(_terminal, msg);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Clearing shows the centered welcome text rather than a blank screen.
		/// </summary>
		private void ClearDisplay()
		{
			ShowText(WIC_Constants.WIC_WELCOME, 2, CyberMessage.Justification.jCenter);
		}

		/// <summary>
		/// Shows the welcome text, then hands the display back from this helper.
		/// </summary>
		private void ResetDisplay()
		{
			try
			{
				if ((_terminal != null) && (_termHelper != null))
				{
					ClearDisplay();
					_termHelper.ReleaseDisplay(_terminal);
				}
			}
			catch
			{ }
		}

		private void ShowReading()
		{
			ShowText(WIC_Constants.WIC_READING_CARD);
		}

		private void ShowRead()
		{
			ShowText(WIC_Constants.WIC_DATA_READ);
		}

		private void ShowWriting()
		{
			ShowText(WIC_Constants.WIC_WRITING_DATA);
		}

		private void ShowWritten()
		{
			ShowText(WIC_Constants.WIC_DATA_WRITTEN);
		}

		/// <summary>
		/// Turns a message into display lines for a 16-column screen: text is split at runs of two
		/// or more whitespace characters into phrases, which are then packed greedily into lines of
		/// at most 16 characters.
		/// </summary>
		private class CyberMessage
		{
			private const int MAX_WIDTH = 16;
			private CardMessage _cardMsg;
			public string[] EnglishLines;
			public string[] SpanishLines;

			public CyberMessage(CardMessage msg)
			{
				_cardMsg = msg;
				// E.g. "Please insert  your WIC card" splits into "Please insert" and "your WIC
				// card"; joined they would be 27 characters, so they stay two lines.
				this.EnglishLines = Regex.Split(msg.EnglishMsg, "\\s{2,}").Where(ss => !string.IsNullOrEmpty(ss)).ToArray();
				this.EnglishLines = ReparseText(this.EnglishLines);
				this.SpanishLines = Regex.Split(msg.SpanishMsg, "\\s{2,}").Where(ss => !string.IsNullOrEmpty(ss)).ToArray();
				this.SpanishLines = ReparseText(this.SpanishLines);
			}

			public string Key
			{
				get
				{
					return _cardMsg.Key;
				}
			}

			public int ID
			{
				get
				{
					return _cardMsg.ID;
				}
			}

			public string GetDisplayText(int lang, int numLines = 2, Justification just = Justification.jLeft)
			{
				return GetDisplayText(lang == 0 ? EnglishLines : SpanishLines, numLines, just);
			}

			/// <summary>
			/// numLines is clamped to 1 or 2, then to the lines available. Centering pads the left
			/// only, e.g. a 9-character line gets (16 - 9) / 2 = 3 spaces; lines of 16 or more are
			/// left as they are.
			/// </summary>
			private static string GetDisplayText(string[] msgLines, int numLines = 2, Justification just = Justification.jLeft)
			{
				if (numLines <= 0)
				{
					numLines = 1;
				}
				if (numLines > 2)
				{
					numLines = 2;
				}
				if (numLines > msgLines.Length)
				{
					numLines = msgLines.Length;
				}
				List<string> line = new List<string>();
				if (numLines > 0)
				{
					foreach (string lineString in msgLines.ToList().GetRange(0, numLines))
					{
						string ls = lineString.Trim();
						if (ls.Length < MAX_WIDTH)
						{
							switch (just)
							{
								case Justification.jRight:
									ls = new string(' ', MAX_WIDTH - ls.Length) + ls;
									break;
								case Justification.jCenter:
									ls = new string(' ', (MAX_WIDTH - ls.Length) / 2) + ls;
									break;
							}
						}
						line.Add(ls);
					}
				}

				return string.Join("\n", line);
			}

			/// <summary>
			/// A single phrase longer than 16 characters stays one overlong line because it is
			/// never split inside.
			/// </summary>
			private static string[] ReparseText(string[] strings)
			{
				List<string> lines = new List<string>();
				if (strings.Length > 0)
				{
					string fillerString = strings[0];
					for (int i = 1; i < strings.Length; ++i)
					{
						string tryString = fillerString + " " + strings[i];
						if (tryString.Length > MAX_WIDTH)
						{
							lines.Add(fillerString);
							fillerString = strings[i];
						}
						else
						{
							fillerString = tryString;
						}
					}
					if (!string.IsNullOrEmpty(fillerString))
					{
						lines.Add(fillerString);
					}
				}

				return lines.ToArray();
			}

			/// <summary>
			/// Applies the same split, wrap and layout pipeline to any text without creating a
			/// CyberMessage.
			/// </summary>
			public static string FormatMessage(string message, int numLines = 2, Justification just = Justification.jLeft)
			{
				return GetDisplayText(ReparseText(Regex.Split(message, "\\s{2,}").Where(ss => !string.IsNullOrEmpty(ss)).ToArray()), numLines, just);
			}

			public enum Justification
			{
				jLeft, jRight, jCenter
			}
		}

		#endregion // display text and strings

		#region Validation

		/// <summary>
		/// Bounds are inclusive on the date part; 2000-01-01 is rejected as the value meaning no
		/// date.
		/// </summary>
		private bool IsValidDate(DateTime dt)
		{
			DateTime minDate = new DateTime(1910, 7, 16);
			DateTime maxDate = new DateTime(2089, 6, 18);
			DateTime emptyDate = new DateTime(2000, 1, 1);
			return (dt.Date >= minDate) && (dt.Date <= maxDate) && (dt.Date != emptyDate);
		}

		/// <summary>
		/// DateTime.TryParse uses the current culture's date formats.
		/// </summary>
		private bool IsValidDate(string dtString, out DateTime dt)
		{
			return DateTime.TryParse(dtString, out dt) && IsValidDate(dt);
		}

		/// <summary>
		/// Removes colons, then needs exactly four digits with hours 0-23 and minutes 0-59, e.g.
		/// "09:30" becomes "0930" and then 9 hours 30 minutes; any other input leaves ts at zero.
		/// </summary>
		private bool IsValidTime(string tmString, out TimeSpan ts)
		{
			ts = new TimeSpan(0, 0, 0);
			tmString = tmString.Replace(":", "");
			int hours, minutes;
			if ((tmString.Length == 4)
				&& int.TryParse(tmString.Substring(0, 2), out hours)
				&& int.TryParse(tmString.Substring(2), out minutes)
				&& (hours >= 0) && (hours <= 23)
				&& (minutes >= 0) && (minutes <= 59))
			{
				ts = new TimeSpan(hours, minutes, 0);
			}

			return true;
		}

		/// <summary>
		/// Throws FoodStructureException when a record's start is after its end, when it overlaps
		/// another record whose start is not the empty date, or when an empty slot comes before its
		/// last filled slot. Then the distinct start dates, in record order, must rise strictly,
		/// with every empty-date period after all filled ones.
		/// </summary>
		private void VerifyFoodPackage()
		{
			List<DateTime> startDates = new List<DateTime>();
			DateTime defaultDate = new DateTime(2000, 1, 1);

			foreach (FoodPackagesRecord foodRec in _foodPackageFile.OrderBy(fp => fp.RecordNumber).ToList())
			{
				if (foodRec.FirstRedeemDate > foodRec.EndRedeemDate)
				{
					throw new FoodStructureException(string.Format(EDISCardReader_CyberJack.FOODSTRUCT_BAD_START_END_DATE, foodRec.FirstRedeemDate), 1);
				}

				// Two periods overlap when each starts on or before the other's end, e.g. days
				// 1-10 and 5-15.
				if (_foodPackageFile.Any(fp => (fp.RecordNumber != foodRec.RecordNumber)
					&& (fp.FirstRedeemDate != defaultDate)
					&& (foodRec.FirstRedeemDate <= fp.EndRedeemDate) && (fp.FirstRedeemDate <= foodRec.EndRedeemDate)))
				{
					throw new FoodStructureException(EDISCardReader_CyberJack.FOODSTRUCT_OVERLAP_DATE, 1);
				}

				// Keeps distinct start dates in the order first met, so the loop below checks
				// record order, not sorted order.
				if (!startDates.Exists(sd => sd == foodRec.FirstRedeemDate.Date))
				{
					startDates.Add(foodRec.FirstRedeemDate.Date);
				}

				// lastValid is the highest-index filled slot; any empty slot with a lower index
				// breaks the packing rule.
				FoodPackageBenefit lastValid = foodRec.Benefits.Where(fb => fb.Code != EDISCardReader_CyberJack.DEFAULT_CODE).OrderBy(fb => fb.Index).LastOrDefault();
				if ((lastValid != null) && foodRec.Benefits.Any(fb => (fb.Code == EDISCardReader_CyberJack.DEFAULT_CODE) && (fb.Index < lastValid.Index)))
				{
					throw new FoodStructureException(string.Format(EDISCardReader_CyberJack.FOODSTRUCT_BENEFITS_ORDER, foodRec.FirstRedeemDate), 2);
				}
			}

			bool emptyFound = false;
			DateTime previousDate = DateTime.MinValue;
			foreach (DateTime startDate in startDates)
			{
				if (startDate == defaultDate)
				{
					emptyFound = true;
				}
				else
				{
					if (emptyFound)
					{
						throw new FoodStructureException(EDISCardReader_CyberJack.FOODSTRUCT_PERIOD_ORDER, 1);
					}
					if (previousDate == DateTime.MinValue)
					{
						previousDate = startDate;
					}
					else
					{
						if (previousDate.Date >= startDate.Date)
						{
							throw new FoodStructureException(EDISCardReader_CyberJack.FOODSTRUCT_PERIOD_ORDER, 1);
						}
						previousDate = startDate;
					}
				}
			}
		}

		#endregion // validation

		#region PIN Methods

		/// <summary>
		/// Supplies KEnc and KMac for secure messaging; the static constructor loads the state slot
		/// map and key list from XML once per process, falling back to built-in values when loading
		/// fails.
		/// </summary>
		private class MPSCAuthentication : ISecureMessageKeysProvider
		{
			/// <summary>
			/// Maps a state abbreviation to a SAM slot number.
			/// </summary>
			private static Dictionary<string, byte> _stateSlots;
			private static List<SAMKeys> _allKeys;

			public struct SAMKeys
			{
				public string State;
				public string PIN;
				public byte[] KEnc;
				public byte[] KMac;

				public SAMKeys(string state, string pin, byte[] kEnc, byte[] kMac)
				{
					State = state;
					PIN = pin;
					KEnc = kEnc;
					KMac = kMac;
				}
			}

			#region Class Methods

			public MPSCAuthentication(SAMKeys keys)
			{
				this.KEnc = keys.KEnc;
				this.KMac = keys.KMac;
			}

			static MPSCAuthentication()
			{
				GetStateSlots();
				GetAllKeys();
			}

			/// <summary>
			/// Keys with an empty State apply to every state; the slot comes from the map, or 9
			/// when the state is not listed. The query is lazy, so each step connects to the SAM
			/// only when the caller asks for the next item, and keys without a PIN yield null and
			/// are skipped.
			/// </summary>
			public static IEnumerable<SAMAuthentication> AuthenticationsToTry(CTApi_CardTerminal term, string binNumber, string state, byte[] versionNumbers)
			{
				var authentications = from keys in MPSCAuthentication._allKeys
						   where (string.IsNullOrEmpty(keys.State) || (keys.State == state))
						   select CreateNewAuthentication(term, keys, binNumber, (MPSCAuthentication._stateSlots.ContainsKey(state) ? MPSCAuthentication._stateSlots[state] : (byte)9), versionNumbers);
				foreach (SAMAuthentication auth in authentications)
				{
					if (auth != null)
					{
						yield return auth;
					}
				}
			}

			/// <summary>
			/// One key slot per version, all sharing the BIN and slot number; the SAM unit is
			/// connected even when the key has no PIN and null is returned.
			/// </summary>
			public static SAMAuthentication CreateNewAuthentication(CTApi_CardTerminal term, SAMKeys keys, string binNumber, byte slotNumber, IEnumerable<byte> versionNumbers)
			{
				SAMAuthentication auth = null;
				ISecureMessageKeysProvider keysProvider = new MPSCAuthentication(keys);
				List<SAMAuthentication.SAMKeySlot> slotKeys = new List<SAMAuthentication.SAMKeySlot>();
				foreach (byte version in versionNumbers)
				{
					SAMAuthentication.SAMKeySlot slot = new SAMAuthentication.SAMKeySlot(binNumber, slotNumber, version);
					slotKeys.Add(slot);
				}

				var sam = term.Connect(CTAPI_FUNCTIONAL_UNIT.PCSC_FUNCTIONAL_UNIT_BCS);

				if (!string.IsNullOrEmpty(keys.PIN))
				{
					auth = new SAMAuthentication(slotKeys, keysProvider, sam, keys.PIN);
				}

				return auth;
			}

			/// <summary>
			/// Each slot element maps its state attribute to its slot attribute as a byte; a
			/// missing file, bad value or duplicate state makes the dictionary build throw and the
			/// built-in table is used.
			/// </summary>
			private static void GetStateSlots()
			{
				try
				{
					XDocument slotsXml = XDocument.Load(EDISCardReader_CyberJack.FILE_SLOTS);

					_stateSlots = slotsXml.Root.Elements(EDISCardReader_CyberJack.SLOTS_SLOT).ToDictionary(cs => (string)cs.Attribute(EDISCardReader_CyberJack.SLOTS_SLOT_STATE), cs => Convert.ToByte((int)cs.Attribute(EDISCardReader_CyberJack.SLOTS_SLOT_SLOT)));
				}
				catch
				{
					_stateSlots = new Dictionary<string, byte>()
					{
						{ "WY", 0 },
						{ "NM", 0 },
						{ "TX", 0 },
						{ "MO", 4 },
						{ "OH", 5 },
						{ "AR", 6 },
						{ "PA", 7 },
						{ "LA", 8 },
						{ "UT", 9 }
					};
				}
			}

			/// <summary>
			/// Each key element gives state and PIN attributes plus KEnc and KMac hex child
			/// elements converted to bytes; any failure replaces the list with one entry whose
			/// empty State makes it apply to every state.
			/// </summary>
			private static void GetAllKeys()
			{
				try
				{
					XDocument keysXml = XDocument.Load(EDISCardReader_CyberJack.FILE_KEYS);
					
					_allKeys = keysXml.Root.Elements(EDISCardReader_CyberJack.KEYS_KEY)
						.Select(cs => new SAMKeys((string)cs.Attribute(EDISCardReader_CyberJack.KEYS_KEY_STATE), (string)cs.Attribute(EDISCardReader_CyberJack.KEYS_KEY_PIN), ((string)cs.Element(EDISCardReader_CyberJack.KEYS_KEY_KENC)).HexStringToByteArray(), ((string)cs.Element(EDISCardReader_CyberJack.KEYS_KEY_KMAC)).HexStringToByteArray())).ToList();
				}
				catch
				{
					List<SAMKeys> defaultKeys = new List<SAMKeys>();
					defaultKeys.Add(
					new SAMKeys()
					{
						State = "",
						PIN = "<SAM_PIN>",
						KEnc = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
						KMac = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }
					});

					_allKeys = defaultKeys;
				}
			}

			#endregion // Class Methods

			#region Public Properties (from ISecureMessageKeysProvider)

			public byte[] KEnc { get; }
			public byte[] KMac { get; }

			#endregion  // from ISecureMessageKeysProvider

			#region Public Methods (from ISecureMessageKeysProvider)

			/// <summary>
			/// Initialize and Terminate are required by ISecureMessageKeysProvider and do nothing
			/// here.
			/// </summary>
			public void Initialize()
			{
			}

			public void Terminate()
			{
			}

			#endregion // from ISecureMessageKeysProvider
		}

		private enum KeypadEntryResult
		{
			kerNotReady, kerEntered, kerCancelled, kerTimeout
		}

		/// <summary>
		/// Shows the prompt with the typed digits and reads keys until Enter with exactly length
		/// digits, or Cancel. A prompt under 16 characters gets a newline so the input falls on the
		/// second line; a longer one keeps its first 16 characters followed directly by up to 10
		/// more.
		/// </summary>
		private KeypadEntryResult GetKeypadEntry(string prompt, byte length, out byte[] enteredText, bool obscured = true)
		{
			KeypadEntryResult success = KeypadEntryResult.kerNotReady;
			enteredText = new byte[0];
			if (IsReady)
			{
				List<char> typedText = new List<char>();
				List<byte> bytes = new List<byte>();

				prompt = prompt.TrimEnd();

				if (prompt.Length < 16)  // Cyberjack display has 2 lines of 16 characters
				{
					prompt = prompt + "\n";
				}
				else
				{
					// E.g. a 20-character prompt keeps all 16 characters here and the remaining 4
					// below; characters after the 26th are dropped.
					string line1 = prompt.Substring(0, 16);
					string line2 = prompt.PadRight(26, ' ').Substring(16, 10).TrimEnd();  // 26 and 10 to know when to trim
					prompt = line1 + line2;
				}
				prompt = prompt + ":";

				bool readingKeys = true;
				int kstart = 0;
				// Enter with too few digits is ignored, Clear empties the entry, keys that map to
				// 0 are ignored, and digits past length are dropped; each GetKey call waits up to
				// TIMEOUT_MS.
				while(readingKeys)
				{
					kstart = Environment.TickCount;
					TerminalHelper.KeyPad key = _termHelper.GetKey(_terminal, prompt + new string(typedText.ToArray()), EDISCardReader_CyberJack.TIMEOUT_MS);
					switch (key)
					{
						case TerminalHelper.KeyPad.PCSC_KEYPAD_ENTER:
							if (bytes.Count == length)
							{
								success = KeypadEntryResult.kerEntered;
								enteredText = bytes.ToArray();
								readingKeys = false;
							}
							break;
						case TerminalHelper.KeyPad.PCSC_KEYPAD_CANCEL:
							success = KeypadEntryResult.kerCancelled;
							enteredText = new byte[0];
							readingKeys = false;
							break;
						case TerminalHelper.KeyPad.PCSC_KEYPAD_CLEAR:
							bytes.Clear();
							typedText.Clear();
							break;
						default:
							byte enteredByte = KeyToByte(key);
							if ((enteredByte != 0) && (bytes.Count < length))
							{
								typedText.Add(obscured ? '*' : (char)enteredByte);
								bytes.Add(enteredByte);
							}
							break;
					}
				}
				// A Cancel is reported as a timeout when the last GetKey call lasted to within one
				// second of TIMEOUT_MS.
				int kdur = (Environment.TickCount - kstart) + 1000;
				if ((success == KeypadEntryResult.kerCancelled) && (kdur > EDISCardReader_CyberJack.TIMEOUT_MS))
				{
					success = KeypadEntryResult.kerTimeout;
				}
			}

			return success;
		}

		/// <summary>
		/// Maps keypad digits to their ASCII codes, '0' = 48 through '9' = 57; any other key gives
		/// 0, which GetKeypadEntry ignores.
		/// </summary>
		private byte KeyToByte(TerminalHelper.KeyPad key)
		{
			byte byteValue = 0;
			switch (key)
			{
				case TerminalHelper.KeyPad.PCSC_KEYPAD_0:
					byteValue = 48;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_1:
					byteValue = 49;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_2:
					byteValue = 50;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_3:
					byteValue = 51;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_4:
					byteValue = 52;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_5:
					byteValue = 53;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_6:
					byteValue = 54;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_7:
					byteValue = 55;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_8:
					byteValue = 56;
					break;
				case TerminalHelper.KeyPad.PCSC_KEYPAD_9:
					byteValue = 57;
					break;
			}

			return byteValue;
		}

		/// <summary>
		/// With getOnly the PIN is read once; otherwise it is read twice and both entries must
		/// match. A mismatch returns false while result is still kerEntered, which CheckOrAssignPIN
		/// uses to tell a mismatch from a cancel or timeout.
		/// </summary>
		private bool GetAndVerifyPIN(string enterPrompt, out byte[] pin, out KeypadEntryResult result, bool getOnly = false)
		{
			bool success = false;

			string verifyPrompt = GetText(WIC_Constants.WIC_RE_ENTER_PIN, 1);

			pin = new byte[0];

			byte[] pinBytes1;
			result = GetKeypadEntry(enterPrompt, _maxPinLength, out pinBytes1);

			if (result == KeypadEntryResult.kerEntered)
			{
				if (!getOnly)
				{
					byte[] pinBytes2;
					result = GetKeypadEntry(verifyPrompt, _maxPinLength, out pinBytes2);
					if ((result == KeypadEntryResult.kerEntered) && pinBytes1.SequenceEqual(pinBytes2))
					{
						pin = pinBytes2.ToArray();
						success = true;
					}
				}
				else
				{
					pin = pinBytes1.ToArray();
					success = true;
				}
			}

			return success;
		}

		/// <summary>
		/// Runs at least one attempt, because the loop condition is tested at the end, and up to
		/// pinAttempts. A success or blocked PIN ends the loop; an invalid PIN or a mismatched
		/// entry retries; cancel, timeout or not-ready stops at once. One final status text is
		/// shown, and the result is LastErrorMessage, empty on success.
		/// </summary>
		private string CheckOrAssignPIN(int pinAttempts, bool checkOnly = true)
		{
			if (IsReady)
			{
				try
				{
					string enterPrompt = (checkOnly ? GetText(WIC_Constants.WIC_ENTER_PIN, 1) : GetText(WIC_Constants.WIC_ASSIGN_PIN, 1));
					int i = 1;
					bool locked = false;
					bool invalid = false;
					bool failure = false;
					bool cancelled = false;
					bool noReady = false;
					bool success = false;
					do
					{
						invalid = false;
						locked = false;
						failure = false;
						cancelled = false;
						noReady = false;
						success = false;

						byte[] pinBytes;
						KeypadEntryResult result;
						if (GetAndVerifyPIN(enterPrompt, out pinBytes, out result, checkOnly))
						{
							try
							{
								if (checkOnly)
								{
									_wicReader.VerifyUserPin(pinBytes);
								}
								else
								{
									_wicReader.ResetUserSecretCode(pinBytes);
								}
								success = true;
								break;
							}
							catch (WICVerifySecretCodeException pinVerifyEx)
							{
								if (pinVerifyEx.VerifyResult == VerifySecretCodeResult.Blocked)
								{
									SetError(EDISCardReader_CyberJack.VSC_RESULT_LOCKED);
									locked = true;
									break;
								}
								else if (pinVerifyEx.VerifyResult == VerifySecretCodeResult.InvalidSecretCode)
								{
									SetError(EDISCardReader_CyberJack.VSC_RESULT_INVALID);
									// The interim message is shown only when another attempt
									// remains, e.g. with pinAttempts 3 the third failure skips it
									// and the final text after the loop is shown instead.
									if (i + 1 <= pinAttempts)
									{
										DisplayInvalidPIN(checkOnly);
									}
									Thread.Sleep(2000);
									invalid = true;
								}
								else
								{
									SetError(pinVerifyEx);
								}
							}
							catch (Exception ex)
							{
								SetError(ex);
							}
						}
						else
						{
							// Only the assign path reads twice, so a mismatch can only occur when
							// checkOnly is false.
							if (result == KeypadEntryResult.kerEntered)
							{
								SetError("PIN entries did not match.");
								DisplayInvalidPIN(checkOnly);
							}
							else
							{
								switch (result)
								{
									case KeypadEntryResult.kerCancelled:
										SetError(EDISCardReader_CyberJack.KER_CANCELLED);
										cancelled = true;
										break;
									case KeypadEntryResult.kerTimeout:
										SetError(EDISCardReader_CyberJack.KER_TIMEOUT);
										failure = true;
										break;
									case KeypadEntryResult.kerNotReady:
										SetError(EDISCardReader_CyberJack.KER_NOT_READY);
										noReady = true;
										break;
								}
								ClearDisplay();
								break;
							}
						}

						++i;
					} while ((i <= pinAttempts));

					// The flags hold the last attempt's outcome because each attempt resets them,
					// so the final text reflects that attempt.
					if (locked)
					{
						ShowText(WIC_Constants.WIC_PIN_BLOCKED);
					}
					else if (invalid)
					{
						ShowText(WIC_Constants.WIC_INVALID_PIN);
					}
					else if (cancelled || noReady)
					{
						ClearDisplay();
					}
					else if (failure)
					{
						ShowText(WIC_Constants.WIC_TIMEOUT);
					}
					else if (!success)
					{
						// Reached when attempts ran out after mismatched entries or other
						// verification errors.
						ShowText(WIC_Constants.WIC_PIN_NOT_MATCH);
					}
					else
					{
						ShowText(WIC_Constants.WIC_PIN_ASSIGNED);
					}

					// Earlier failed attempts left errors recorded, so success must clear them for
					// the caller to see an empty message.
					if (success)
					{
						ClearError();
					}
				}
				catch (Exception ex)
				{
					SetError(ex);
				}
			}

			return LastErrorMessage;
		}

		/// <summary>
		/// Pauses 2000 ms so the text stays readable; the invalid-PIN path also sleeps 2000 ms
		/// after calling this.
		/// </summary>
		private void DisplayInvalidPIN(bool checkOnly)
		{
			if (checkOnly)
			{
				ShowText(WIC_Constants.WIC_INVALID_PIN);
			}
			else
			{
				ShowText(WIC_Constants.WIC_PIN_NOT_MATCH);
			}
			System.Threading.Thread.Sleep(2000);
		}
		#endregion  // pin

		#region Variable/Property Access

		/// <summary>
		/// The Last* properties read and write straight through to ProcessingResult, so results
		/// survive between calls until the next ClearError.
		/// </summary>
		private string LastErrorMessage
		{
			get
			{
				return ProcessingResult.LastErrorMessage;
			}
			set
			{
				ProcessingResult.LastErrorMessage = value;
			}
		}

		private string LastResult
		{
			get
			{
				return ProcessingResult.LastResult;
			}
			set
			{
				ProcessingResult.LastResult = value;
			}
		}

		private bool LastSuccess
		{
			get
			{
				return ProcessingResult.LastSuccess;
			}
			set
			{
				ProcessingResult.LastSuccess = value;
			}
		}

		private Exception LastException
		{
			get
			{
				return ProcessingResult.LastException;
			}
			set
			{
				ProcessingResult.LastException = value;
			}
		}

		private void ClearError()
		{
			ProcessingResult.ClearErrors();
		}

		/// <summary>
		/// The getter clears the error so a cached read reports success, and both directions clone
		/// each element, so callers never share list items with the cache.
		/// </summary>
		private List<BenefitsData> LastReadBenefits
		{
			get
			{
				if (_lastReadBenefits == null)
				{
					return null;
				}
				ClearError();
				return _lastReadBenefits.ConvertAll(bene => bene.Clone());
			}
			set
			{
				_lastReadBenefits = value.ConvertAll(bene => bene.Clone());
			}
		}

		private void ClearLastReadBenefits()
		{
			_lastReadBenefits = null;
		}

		private bool HasLastReadBenefits
		{
			get
			{
				return (_lastReadBenefits != null);
			}
		}

		/// <summary>
		/// Same cloning rule as LastReadBenefits, applied to the whole Demographics object.
		/// </summary>
		private Demographics LastReadDemographics
		{
			get
			{
				if (_lastReadDemographics == null)
				{
					return null;
				}
				ClearError();
				return _lastReadDemographics.Clone();
			}
			set
			{
				_lastReadDemographics = value.Clone();
			}
		}

		private void ClearLastReadDemographics()
		{
			_lastReadDemographics = null;
		}

		private bool HasLastReadDemographics
		{
			get
			{
				return (_lastReadDemographics != null);
			}
		}

		/// <summary>
		/// Called on every Connect and Disconnect so cached data never outlives the card it came
		/// from.
		/// </summary>
		private void ClearAllLastRead()
		{
			ClearLastReadBenefits();
			ClearLastReadDemographics();
		}
		#endregion // variable access
	}
	#endregion
}
