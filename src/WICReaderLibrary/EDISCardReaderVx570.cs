/*
 * Drives a smart-card reader and printer through a COM server that is bound late, calling each
 * server method and property by name through reflection on the type found by its ProgID. The
 * constructor ends any running process whose name contains the text checked in GetCOMServer, then
 * creates the server object. Write methods turn domain objects into DataTables and pass them to
 * the server. Read methods call the server and then GetResults, which copies its status into
 * ProcessingResult and its output table into _lastDataTable. Helpers such as CreateBenefits turn
 * that table back into domain objects and check its structure. A table has to be read after its
 * own call and before the next GetResults, because each GetResults replaces the shared table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Data;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    /// <summary>
    /// One instance owns one server object for its whole life. All members share _server, _type and
    /// the two result fields, so an instance is not meant for calls from more than one thread at
    /// the same time.
    /// </summary>
    class EDISCardReaderVx570 : IEDISCardReader, IEDISCardReaderPrinter, IEDISCardReaderMagneticStripe
    {
        #region internal declarations
        /// <summary>
        /// Keeps the first and last dates of one benefit block read by CreateBenefits. The list of
        /// these is checked pairwise afterwards to find periods that overlap.
        /// </summary>
        private class DateRange
        {
            public DateTime startDt { get; set; }
            public DateTime endDt { get; set; }
            public DateRange(DateTime dStart, DateTime dEnd)
            {
                startDt = dStart;
                endDt = dEnd;
            }
        }
        #endregion

        #region private declarations
        /// <summary>
        /// Server methods that return an int are treated as successful only when they return this
        /// value. Any other value counts as failure.
        /// </summary>
        const int SUCCESS = -1;
        const int FAIL = 0;
        /// <summary>
        /// The COM object made in GetCOMServer. Every InvokeMember call in this class targets it.
        /// </summary>
        private object _server;
        private Type _type = null;
        /// <summary>
        /// Output table from the most recent GetResults. Each later GetResults replaces it, so
        /// callers copy it before making another server call.
        /// </summary>
        private DataTable _lastDataTable;
        #endregion

        #region public properties
        /// <summary>
        /// The type resolved from the ProgID in GetCOMServer. It stays null if construction fails,
        /// but a failed construction throws, so members never see it null.
        /// </summary>
        private Type COMType
        {
            get { return _type; }
        }

        /// <summary>
        /// Result after each method call
        /// </summary>
        public CardProcessingResult ProcessingResult
        {
            get { return _processingResult; }
        }
        #endregion

        /// <summary>
        /// GetResults overwrites this object in place, and ReadCardState also writes its error
        /// message. Calls that skip GetResults, such as Initialize, Message, Release, SetLanguage,
        /// SetMessages and SetCatSubCat, leave it holding the result of some earlier call.
        /// </summary>
        private CardProcessingResult _processingResult = new CardProcessingResult();

        #region public instance methods
        /// <summary>
        /// Creating an instance ends any matching running process and starts a new server object.
        /// Exceptions from that step come out of the constructor.
        /// </summary>
        public EDISCardReaderVx570()
        {
            GetCOMServer();
        }

        /// <summary>
        /// Opens the session. 
        /// If input is true, we're in multi-language mode
        /// </summary>
        /// <param name="bEngLang"></param>
        /// <returns></returns>
        public string Initialize(bool bEngLang, string binNumber = "", string panType = "", string stateAbbrev = "", string ebtMode = "")
        {
            // The flag goes to the server as the integer 1 or 0. IsTerminalOperational treats an
            // empty string returned from here as success.
            object[] args = new object[] { bEngLang == true ? 1 : 0 };

            return (string)COMType.InvokeMember("Initialize",
                BindingFlags.InvokeMethod, null, _server, args);
        }

        public string SetMessages(List<CardMessage> cardMessages)
        {
            // Messages are sent as a table sorted by ID. ProcessingResult is not refreshed; the
            // server's string reply is returned instead.
            DataTable dt = this.CreateMessagesDT(cardMessages);

            object[] args = new object[] { dt };

            return (string)COMType.InvokeMember("SetMessages",
                BindingFlags.InvokeMethod, null, _server, args);
        }

        public void AssignNewPIN(int pinAttempts)
        {
            // The server's return code is not checked. Callers learn the outcome from
            // ProcessingResult, which GetResults fills.
            int i = (int)COMType.InvokeMember("AssignNewPIN",
                BindingFlags.InvokeMethod, null, _server, new object[] { pinAttempts });
            GetResults();
        }

        public void ChangePIN(int pinAttempts)
        {
            // Works the same way as AssignNewPIN: the result comes only through ProcessingResult.
            int i = (int)COMType.InvokeMember("ChangePIN",
                BindingFlags.InvokeMethod, null, _server, new object[] { pinAttempts });
            GetResults();
        }

        public void CheckPIN(int pinAttempts)
        {
            // Works the same way as AssignNewPIN: the result comes only through ProcessingResult.
            int i = (int)COMType.InvokeMember("CheckPIN",
                BindingFlags.InvokeMethod, null, _server, new object[] { pinAttempts });
            GetResults();
        }
        
        /// <summary>
        /// Close the connection
        /// </summary>
        /// <returns></returns>
        public void Close()
        {
            // The process list is taken before the server is told to close. Only the first process
            // whose lower-cased name contains the searched text is ended.
            Process[] prcs = Process.GetProcesses();
            try
            {
                int i = (int)COMType.InvokeMember("Close"
                , BindingFlags.InvokeMethod, null, _server, null);

                foreach (Process p in prcs)
                {
                    if (p.ProcessName.ToLower().Contains("cardhandleroop"))
                    {
                        p.Kill();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// "Read Benefits" on card
        /// </summary>
        /// <returns></returns>
        public List<BenefitsData> ReadBenefits()
        {
            // Stays null when the server call fails. In that case GetResults is not called either,
            // so ProcessingResult still holds the previous call's outcome.
            List<BenefitsData> result = null;

            int i =(int)COMType.InvokeMember("ReadBenefits",
                BindingFlags.InvokeMethod, null,_server, null);

            if (i == SUCCESS)
            {
                GetResults();
                // Converts the server's flat benefit rows into at most four BenefitsData entries.
                // It can throw FoodStructureException when the card data is inconsistent.
                result = this.CreateBenefits(_lastDataTable);
            }

            return result;
        }

        /// <summary>
        /// Release OOP control
        /// </summary>
        /// <returns></returns>
        public void Release()
        {
            // Fire-and-forget: neither a return code nor ProcessingResult is read.
            COMType.InvokeMember("Release",
                BindingFlags.InvokeMethod, null, _server, null);
        }
        
        /// <summary>
        /// Set card state
        /// </summary>
        /// <returns></returns>
        public bool SetCardState(CardState cstate)
        {
            DataTable dt = CreateCardStateDT(cstate);

            // The card state goes to the server method named here as a one-row table. The return
            // value comes from LastSuccess after GetResults, not from the int return code.
            int i = (int)COMType.InvokeMember("SetFoodPkgAccess",
                BindingFlags.InvokeMethod, null, _server, new object[] { dt });

            GetResults();

            return _processingResult.LastSuccess;
        }

        /// <summary>
        /// Display a message to the client
        /// </summary>
        /// <param name="msg"></param>
        public void Message(string msg)
        {
            COMType.InvokeMember("Message",
                BindingFlags.InvokeMethod, null, _server, new object[] { msg });
        }

        /// <summary>
        /// Get the card data
        /// </summary>
        /// <returns></returns>
        public AdminData ReadAdminData()
        {
            AdminData ad = new AdminData();

            int i = (int)COMType.InvokeMember("ReadAdminData",
                BindingFlags.InvokeMethod, null, _server, null);

            // GetResults runs even on failure, so ProcessingResult explains why the read failed.
            GetResults();

            if (i == SUCCESS)
            {
                DataTable dt = _lastDataTable;
                if(dt != null)
                {
                    // The first row's columns are read by position: major version, minor version,
                    // reference date and PAN. A successful call with an empty table throws here. A
                    // failed call returns an AdminData with default field values.
                    ad.majorVersion = Int32.Parse(dt.Rows[0][0].ToString());
                    ad.minorVersion = Int32.Parse(dt.Rows[0][1].ToString());
                    ad.referenceDate = DateTime.Parse(dt.Rows[0][2].ToString());
                    ad.PAN = dt.Rows[0][3].ToString(); // PAN 
                }
            }
            return ad;
        }
        
        /// <summary>
        /// Read demographics
        /// </summary>
        /// <returns></returns>
        public Demographics ReadDemographics()
        {
            Demographics dmgs = null;
            DataTable dtHHDemographics = null;
            DataTable dtClientDemographics = null;
            DataTable dtClientRiskFactors = null;

            // Three reads run in sequence, and each one starts only if the previous one returned
            // SUCCESS. Each table is taken from _lastDataTable right after its own GetResults,
            // before the next call replaces it.
            int i = (int)COMType.InvokeMember("ReadHouseholdDemographics",
               BindingFlags.InvokeMethod, null, _server, null);
            if (i == SUCCESS)
            {
                GetResults();
                dtHHDemographics = _lastDataTable;

                i = (int)COMType.InvokeMember("ReadClientDemographics",
                   BindingFlags.InvokeMethod, null, _server, null);

                if (i == SUCCESS)
                {
                    GetResults();
                    dtClientDemographics = _lastDataTable;

                    i = (int)COMType.InvokeMember("GetClientCertifications",
                        BindingFlags.InvokeMethod, null, _server, null);
                    if (i == SUCCESS)
                    {
                        GetResults();
                        dtClientRiskFactors = _lastDataTable;
                        // This can still return null when any table is malformed, because
                        // CreateDemographics catches parse errors.
                        dmgs = this.CreateDemographics(dtHHDemographics, dtClientDemographics, dtClientRiskFactors);
                    }
                }
            }
            return dmgs;
        }

        /// <summary>
        /// Write demographics.
        /// This relies on strings in the demographics.
        /// </summary>
        /// <returns></returns>
        public bool WriteDemographics(Demographics demo)
        {
            bool bResult = false;
            // All three tables are built before any server call, so an exception from building
            // them means nothing was written.
            DataTable dtHH = CreateHouseholdDemographicsDT(demo);
            DataTable dtClient = CreateClientDemographicsDT(demo);
            DataTable dtCert = CreateClientCertificationsDT(demo);

            // The && operators stop at the first failed setter. For example, if
            // SetHouseholdDemographics fails, the client and certification setters are never
            // called. The server may still hold any setter that succeeded earlier.
            if ((int)COMType.InvokeMember("SetHouseholdDemographics"
                    , BindingFlags.InvokeMethod, null, _server, new object[] { dtHH }) == SUCCESS
                && (int)COMType.InvokeMember("SetDemographics"
                    , BindingFlags.InvokeMethod, null, _server, new object[] { dtClient }) == SUCCESS
                && (int)COMType.InvokeMember("SetClientCertifications"
                    , BindingFlags.InvokeMethod, null, _server, new object[] { dtCert }) == SUCCESS)
                bResult = true;

            // Called once after whichever setters ran, so ProcessingResult shows the last server
            // call that was made.
            GetResults();

            return bResult;
        }

        /// <summary>
        /// Read Card State
        /// </summary>
        /// <returns></returns>
        public CardState ReadCardState()
        {
            CardState cs = null;

            // The server returns an empty or null string on success. Any other text is an error
            // message, which is stored and ends the method with null.
            string sData = (string)COMType.InvokeMember("ReadCardState"
                , BindingFlags.InvokeMethod, null, _server, null);

            if (!String.IsNullOrEmpty(sData))
            {
                _processingResult.LastErrorMessage = sData;
                return null;
            }

            // Card data is read from the server's cardState property. Its members are read as
            // fields, not properties, so BindingFlags.GetField is used.
            object cardStateObj = COMType.InvokeMember("cardState", BindingFlags.GetProperty, null, _server, new object[] { });

            if (cardStateObj != null)
            {
                cs = new CardState();

                cs.PAN = (string)cardStateObj.GetType().InvokeMember("PAN"
                    , BindingFlags.GetField, null, cardStateObj, null);
                cs.AuthorizationDate = (DateTime)cardStateObj.GetType().InvokeMember("AuthorizationDate"
                    , BindingFlags.GetField, null, cardStateObj, null);
                cs.HotListLockDate = (DateTime)cardStateObj.GetType().InvokeMember("HotListLockDate"
                    , BindingFlags.GetField, null, cardStateObj, null);
                cs.StatusChangeDate = (DateTime)cardStateObj.GetType().InvokeMember("StatusChangeDate"
                    , BindingFlags.GetField, null, cardStateObj, null);
       
                //Get reason code
                string sReason = (string)cardStateObj.GetType().InvokeMember("RevocationReason"
                    , BindingFlags.GetField, null, cardStateObj, null);

                    // remove character garbage
                StringBuilder sb = new StringBuilder(16);
                // Only ASCII digits are kept. For example, "0 3x" becomes "03". A null field would
                // make this loop throw.
                foreach (char c in sReason)
                {
                    if (c >= '0' && c <= '9')
                        sb.Append(c);
                }
                    cs.RevocationReason = sb.ToString();

                cs.StatusChangeReason =( string)cardStateObj.GetType().InvokeMember("StatusChangeReason"
                    , BindingFlags.GetField, null, cardStateObj, null);
            }
            return cs;
        }

        /// <summary>
        /// Write benefits to card
        /// </summary>
        /// <param name="benes"></param>
        public void SetBenefits(List<BenefitsData> benes)
        {
            // The return code is not checked; the result comes only through ProcessingResult.
            DataTable dt = CreateBenefitsDT(benes);

            int i = (int)COMType.InvokeMember("SetBenefits",
                BindingFlags.InvokeMethod, null, _server, new object[] { dt });
            
            GetResults();
        }

        /// <summary>
        /// Check whether card reader/printer is operational
        /// </summary>
        /// <param name="dunzel">True = Dunzel; False = PayComp</param>
        /// <returns></returns>
        public bool IsTerminalOperational(out bool dunzel)
        {
            // The out flag is always false. The check is a call to Initialize(true), which also
            // opens the session in multi-language mode as a side effect, and it succeeds when that
            // call returns an empty string.
            dunzel = false;

            // check ICCR
            // Note: this sets us up for multi-language. 
            if (Initialize(true) == string.Empty)
                return true;
            else
                return false;
        }

        public string PrintReceipt()
        {
            // Returns the error text from GetResults, so an empty or null value means the print
            // did not report an error.
            int i = (int)COMType.InvokeMember("PrintReceipt",
                BindingFlags.InvokeMethod, null, _server, null);

            GetResults();

            return this.ProcessingResult.LastErrorMessage;
        }

        public bool SetCatSubCat(List<CatSubcat> catSubcats)
        {
            DataTable dt = CreateCatSubcatDT(catSubcats);

            int i = (int)COMType.InvokeMember("SetCatSubCat",
                        BindingFlags.InvokeMethod, null, _server, new object[] { dt });

            // Only the return code decides the result. ProcessingResult is not refreshed by this
            // call.
            return i != SUCCESS ? false : true;
        }

        #endregion

        #region private methods
        private void GetResults()
        {
            // Errors are cleared first so stale values do not outlive this call. If the server
            // returns no result object, the fields are left cleared and _lastDataTable keeps its
            // previous value.
            _processingResult.ClearErrors();

            // PaymentProcessingResult is a reflection tool for a COM object with
            // .NET properties
            object resultObj = COMType.InvokeMember("processingResult", BindingFlags.GetProperty, null, _server, null);

            if (resultObj != null)
            {

                // Each value is read by property name from the result object. A missing property
                // or a wrong type throws from this point.
                _processingResult.LastErrorMessage = (string)resultObj.GetType().InvokeMember("lastCardErrorMessage", BindingFlags.GetProperty, null, resultObj, null);
                _processingResult.LastResult = (string)resultObj.GetType().InvokeMember("result", BindingFlags.GetProperty, null, resultObj, null);
                _processingResult.LastSuccess = (bool)resultObj.GetType().InvokeMember("Success", BindingFlags.GetProperty, null, resultObj, null);
                _lastDataTable = (DataTable)resultObj.GetType().InvokeMember("dt", BindingFlags.GetProperty, null, resultObj, null);
                _processingResult.LastException = (Exception)resultObj.GetType().InvokeMember("processingException", BindingFlags.GetProperty, null, resultObj, null);
            }
        }

        /// <summary>
        /// Any running process with the matching name is ended before the server object is created.
        /// Exceptions from either step are thrown again to the constructor.
        /// </summary>
        private void GetCOMServer()
        {
            Type ccType = null;
            object obj = null;

            Process[] prcs = Process.GetProcesses();
            try
            {
                foreach (Process p in prcs)
                {
                    if (p.ProcessName.ToLower().Contains("cardhandleroop"))
                    {
                        p.Kill();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            try
            {
                // If the ProgID is not registered, GetTypeFromProgID returns null and
                // Activator.CreateInstance throws ArgumentNullException.
                ccType = Type.GetTypeFromProgID("COMServer.SCObject");
                obj = Activator.CreateInstance(ccType);
                _server = obj;
                _type = ccType;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        private DataTable CreateMessagesDT(List<CardMessage> cardMessages)
        {
            DataTable dt = new DataTable();

            dt.Columns.Add("key");
            // ID is typed Int32 so the sort below is numeric. For example, IDs 2 and 10 sort as 2,
            // 10, where a text column would give 10, 2.
            dt.Columns.Add("ID", System.Type.GetType("System.Int32"));
            dt.Columns.Add("EnglishMsg");
            dt.Columns.Add("SpanishMsg");
            DataRow r;

            foreach (CardMessage cm in cardMessages)
            {
                r = dt.NewRow();
                // A null key is stored as an empty string. Null message texts are kept as they
                // are.
                r["key"] = cm.Key ?? string.Empty;
                r["ID"] = cm.ID;
                r["EnglishMsg"] = cm.EnglishMsg;
                r["SpanishMsg"] = cm.SpanishMsg;

                dt.Rows.Add(r);
            }

            dt.DefaultView.Sort = "ID ASC";

            // ToTable copies the sorted view into a new table, so the table returned is in ID
            // order.
            dt = dt.DefaultView.ToTable();
            return dt;
        }
        /// <summary>
        /// Groups flat rows (one row per item) into benefit entries. A new entry starts whenever
        /// the start date changes or 40 items have been collected. After grouping it checks dates,
        /// order and how item slots are filled, and throws FoodStructureException with code 1 for
        /// dates, 2 for item codes or 3 for units and structure.
        /// </summary>
        public List<BenefitsData> CreateBenefits(DataTable dt)
        {
            BenefitsData b = null;
            List<BenefitsData> lb = new List<BenefitsData>();
            DateTime dtStart = DateTime.MinValue;
            int idx = 0;
            int seriesIdx = 0;
            BenefitsData prevBD = null;

            List<DateRange> dateRanges = new List<DateRange>();
            DateRange dtRange;

            // HACK - precreate necessary rows
            for (int i = 0; i < 4; i++)
            {
                // Four empty entries are created first so that filled entries can be stored by
                // index. Slots that are never filled remain as these placeholders.
                prevBD = new BenefitsData();
                lb.Add(prevBD);
            }

            // A null table gives null, not four placeholders.
            if (dt == null)
                lb = null;
            else
            {
                foreach (DataRow dr in dt.Rows)
                {
              
                    // Once four entries have been stored, idx is 4 and any remaining rows are
                    // ignored.
                    if (idx < lb.Count)
                    {
                        DateTime testdt;
                        if (!(DateTime.TryParse(dr["startDate"].ToString(), out testdt)))
                        {
                            throw new FoodStructureException("A first date to use is not a valid date.",1);
                        }

                        if (!(DateTime.TryParse(dr["endDate"].ToString(), out testdt)))
                        {
                            throw new FoodStructureException("A last date to use is not a valid date.", 1);
                        }

                        // dtStart begins at DateTime.MinValue, so the first row opens an entry
                        // unless its start date is that value. For example, for rows starting
                        // 01/01, 01/01 and 02/01: the first two fill slots 0 and 1 of entry 0, and
                        // the third stores entry 0 in lb[0] and opens entry 1.
                        if (DateTime.Parse(dr["startDate"].ToString()).Subtract(dtStart).TotalDays != 0 || seriesIdx == 40)
                        {
                            // Runs when a previous entry exists. It is stored at the next index,
                            // and the item slot counter starts again at zero.
                            if (b != null)
                            {
                                lb[idx] = b;
                                idx++;
                                seriesIdx = 0;
                            }

                            b = new BenefitsData();

                            b.IssuingSiteID = dr["issuingSiteID"].ToString();
                            b.IssueDate = dr["issueDate"].ToString();
                            b.IssueTime = dr["issueTime"].ToString();
                            b.StartDate = dr["startDate"].ToString();
                            b.EndDate = dr["endDate"].ToString();

                            dtStart = DateTime.Parse(dr["startDate"].ToString());
                            // A period whose start date is after its end date is rejected before
                            // its range is recorded.
                            if (DateTime.Parse(b.StartDate) > DateTime.Parse(b.EndDate))
                            {
                                throw new FoodStructureException("First date to use and last date to use are not valid for benefit period starting on " + b.StartDate,1);
                            }
                            // Split blocks of one period add identical ranges. The overlap check
                            // skips these.
                            dtRange = new DateRange(DateTime.Parse(b.StartDate), DateTime.Parse(b.EndDate));
                            dateRanges.Add(dtRange);

                        }

                        int ta=0;
                        // A blank item code is allowed and stored as it is. Any other value that
                        // is not an integer throws code 2 for this period.
                        if (!(int.TryParse(dr["itemCode"].ToString(), out ta)))
                        {
                            if (dr["itemCode"].ToString().Trim() != string.Empty)
                                throw new FoodStructureException("Item codes for benefit period starting on " + b.StartDate + " are not all numeric",2);
                        }
                        // The item and its unit count share seriesIdx, so they stay aligned within
                        // one entry.
                        b.ItemCode[seriesIdx] = dr["itemCode"].ToString();

                        if (!(int.TryParse(dr["availableUnits"].ToString(), out ta)))
                        {
                            if (dr["availableUnits"].ToString().Trim() != string.Empty)
                                throw new FoodStructureException("Available units for benefit period starting on " + b.StartDate + " are not all numeric", 3);             
                        }
                        b.AvailableUnits[seriesIdx] = dr["availableUnits"].ToString();
                        seriesIdx++;
                    }
                }

                // last segment.
                if (b != null && !lb.Contains(b))
                    if (idx < lb.Count) lb[idx] = b;

                // Each entry's start date, in slot order. Entries whose StartDate does not parse,
                // such as placeholders left untouched, get the sentinel 2000-01-01.
                var startDates = new List<DateTime>();
                foreach (var lbd in lb)
                {
                    DateTime test;
                    if (DateTime.TryParse(lbd.StartDate,out test))
                    {
                        startDates.Add(DateTime.Parse(lbd.StartDate));
                    }
                    else
                    {
                        startDates.Add(new DateTime(2000, 1, 1));
                    }
                }

                DateTime startDateDefault = new DateTime(2000, 1, 1);
                // Only neighbouring ranges are compared, and ranges that start on the sentinel
                // date are skipped. Two ranges overlap when each starts no later than the other
                // ends. For example, Jan 1–Jan 31 and Jan 15–Feb 14 overlap, while Jan 1–Jan 31
                // and Feb 1–Feb 28 do not.
                for (int i = 0; i < dateRanges.Count - 1; i++)
                {
                    if (dateRanges[i].startDt == startDateDefault)
                        continue;
                    if (dateRanges[i + 1].startDt == startDateDefault)
                        continue;
                    if (dateRanges[i].startDt == dateRanges[i + 1].startDt && dateRanges[i].endDt == dateRanges[i + 1].endDt)
                        continue;   // one period split into blocks of 40 items
                    if (dateRanges[i].startDt <= dateRanges[i + 1].endDt && dateRanges[i].endDt >= dateRanges[i + 1].startDt)
                    {
                        throw new FoodStructureException("The First Date to Use and Last Date to Use of two benefit periods overlap.",1);
                    }
                }

                // ix moves back past trailing sentinel dates. For [Mar 1, Apr 1, sentinel,
                // sentinel] it stops at 1, so only the first two dates are kept for the order
                // check.
                int ix = startDates.Count - 1;
                var startDates2 = new List<DateTime>();

                // pop off trailing dates that are 1/1/2000
                for (; ix >= 0; ix--)
                {
                    DateTime sd = startDates[ix];
                    if (sd.CompareTo(startDateDefault) != 0)
                        break;
                }

                for(int i=0; i <= ix;i++)
                    startDates2.Add(startDates[i]);

                DateTime[] sortedDates = startDates2.ToArray();

                ix=0;
                // A sentinel in the first slot means the data starts after an empty entry, which
                // counts as misordered. Remaining dates must not decrease, so [Apr 1, Mar 1]
                // throws, and so does a sentinel in the middle that comes after a later date.
                if (sortedDates.Count() > 0)
                {
                    if (sortedDates[0].CompareTo(startDateDefault) == 0)
                    {
                        throw new FoodStructureException("The benefits are not properly ordered on the card.",1);
                    }

                    // This check runs on slot order before the final sort, so the sort cannot hide
                    // a misordered card.
                    while (ix + 1 < sortedDates.Count())
                    {
                        if (sortedDates[ix].CompareTo(sortedDates[ix+1]) > 0)
                        {
                            throw new FoodStructureException("The benefits are not properly ordered on the card.",1);
                        }
                        ix++;
                    }
                }

                List<int> indices = new List<int>();
                int max, min;

               

                for (int k = 0; k < lb.Count; k++)
                
                {       
                    indices.Clear();
                    // Positions of non-empty unit slots in this entry.
                    for (ix = 0; ix < lb[k].AvailableUnits.Count; ix++)
                    {
                        if (lb[k].AvailableUnits[ix] != string.Empty)
                            indices.Add(ix);
                    }

                    if (indices.Count != 0)
                    {
                        max = indices.Max<int>();
                        min = indices.Min<int>();
                        // The non-empty slots must form one unbroken run. For example, {0, 1, 3}
                        // gives Range(0, 4) minus the set = {2}, which throws code 3. The item
                        // codes are checked the same way only when the entry has units.
                        if (Enumerable.Range(min, max - min + 1).Except(indices).Count() != 0)
                        {
                            throw new FoodStructureException("There is a structural error in benefits for period starting on " + lb[k].StartDate,3);
                        }

                        indices.Clear();
                        for (ix = 0; ix < lb[k].ItemCode.Count; ix++)
                        {
                            if (lb[k].ItemCode[ix] != string.Empty)
                                indices.Add(ix);
                        }

                        if (indices.Count != 0)
                        {
                            max = indices.Max<int>();
                            min = indices.Min<int>();
                            if (Enumerable.Range(min, max - min + 1).Except(indices).Count() != 0)
                            {
                                throw new FoodStructureException("There is a structural error in benefits for period starting on " + lb[k].StartDate,3);
                            }
                        }
                    }
                }

                // Sort the list
                BenefitsDateComparer bdc = new BenefitsDateComparer();
                // The list is sorted with BenefitsDateComparer only after every check has passed.
                lb.Sort(bdc);
            }
            return lb;
        }

        /// <summary>
        /// Does the reverse of CreateBenefits, using the same column names. It writes one row for
        /// each non-blank item code and repeats the entry's issue and period fields on each row.
        /// </summary>
        public DataTable CreateBenefitsDT(List<BenefitsData> benefits)
        {
            DataTable dt = new DataTable();
            DataRow dr = null;

            dt.Columns.Add("issuingSiteID");
            dt.Columns.Add("issueDate");
            dt.Columns.Add("issueTime");
            dt.Columns.Add("startDate");
            dt.Columns.Add("endDate");
            dt.Columns.Add("itemCode");
            dt.Columns.Add("availableUnits");

            List<string> uc;
            List<string> au;
            foreach (BenefitsData b in benefits)
            {
                uc = b.ItemCode;
                au = b.AvailableUnits;

                // AvailableUnits must have at least as many slots as ItemCode, because au[i] is
                // read for every non-blank item code.
                for (int i = 0; i <= uc.Count - 1; i++)
                {  
                    if (uc[i].Trim() != string.Empty)
                    {
                        dr = dt.NewRow();

                        dr["issuingSiteID"] = b.IssuingSiteID;
                        // Dates are parsed and rewritten as MM/dd/yyyy. An entry with an
                        // unparseable IssueDate, StartDate or EndDate makes DateTime.Parse throw,
                        // and that stops the whole build.
                        dr["issueDate"] = DateTime.Parse(b.IssueDate).ToString("MM/dd/yyyy");
                        dr["issueTime"] = b.IssueTime;
                        dr["startDate"] = DateTime.Parse(b.StartDate).ToString("MM/dd/yyyy");
                        dr["endDate"] = DateTime.Parse(b.EndDate).ToString("MM/dd/yyyy");
                        dr["itemCode"] = uc[i];
                        dr["availableUnits"] = au[i];

                        dt.Rows.Add(dr);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns null when any table is null or when any exception occurs while mapping. For
        /// example, an empty household table fails at Rows[0], and an empty gender value fails at
        /// index 0.
        /// </summary>
        public Demographics CreateDemographics
            (DataTable dtHH, DataTable dtClient, DataTable dtClientCert)
        {
            Demographics dmgs = null;
            if (dtHH != null && dtClient != null && dtClientCert != null)
            {
                dmgs = new Demographics();

                try
                {
                    DataRow dr = dtHH.Rows[0];

                    dmgs.FamilyID = long.Parse(dr["householdID"].ToString());
                    dmgs.HeadOfHouseholdFirstName = dr["guardianFirst"].ToString();
                    dmgs.HeadOfHouseholdLastName = dr["guardianLast"].ToString();
                    dmgs.HeadOfHouseholdMiddleInitial = dr["guardianMI"].ToString();
                    dmgs.FamilyAddress1 = dr["address1"].ToString();
                    dmgs.FamilyAddress2 = dr["address2"].ToString();
                    dmgs.FamilyCity = dr["city"].ToString();
                    dmgs.FamilyState = dr["state"].ToString();
                    dmgs.FamilyZip = dr["zipCode"].ToString();
                    dmgs.FamilyMailingAddress1 = dr["mailingAddress1"].ToString();
                    dmgs.FamilyMailingCity = dr["mailingCity"].ToString();
                    dmgs.FamilyMailingZip = dr["mailingZipCode"].ToString();
                    dmgs.DateOfLastIncomeDetermination = DateTime.Parse(dr["incomeDetermineDate"].ToString());
                    dmgs.ClinicName = dr["laName"].ToString();
                    dmgs.ClinicAddress1 = dr["laAddress1"].ToString();
                    dmgs.ClinicAddress2 = dr["laAddress2"].ToString();
                    dmgs.ClinicCity = dr["laCity"].ToString();
                    dmgs.ClinicState = dr["laState"].ToString();
                    dmgs.ClinicZip = dr["laZipCode"].ToString();
                    dmgs.ClinicPhoneNumber = dr["laPhone"].ToString();
                    dmgs.ClinicOfficialName = dr["laOfficialName"].ToString();

                    // Client rows are read by column position, in the order
                    // CreateClientDemographicsDT writes them. Row i goes to Participants[i],
                    // matched by position, not by ID.
                    for (int i = 0; i < dtClient.Rows.Count; i++)
                    {
                        dr = dtClient.Rows[i];

                        dmgs.Participants[i].ParticipantID = long.Parse(dr[0].ToString());
                        dmgs.Participants[i].LastName = dr[1].ToString();
                        dmgs.Participants[i].FirstName = dr[2].ToString();
                        dmgs.Participants[i].MiddleInitial = dr[3].ToString();
                        dmgs.Participants[i].DateOfBirth = DateTime.Parse(dr[4].ToString());
                        dmgs.Participants[i].Gender = dr[5].ToString()[0];
                    }

                    // Certification row i is also written to Participants[i]. Both tables must
                    // therefore list participants in the same order.
                    for (int i = 0; i < dtClientCert.Rows.Count; i++)
                    {
                        dr = dtClientCert.Rows[i];

                        dmgs.Participants[i].RiskFactor1 = dr["risk1"].ToString();
                        dmgs.Participants[i].RiskFactor2 = dr["risk2"].ToString();
                        dmgs.Participants[i].RiskFactor3 = dr["risk3"].ToString();
                        dmgs.Participants[i].FoodPackage = dr["foodpkg"].ToString();

                        DateTime tempDt;
                        decimal tempDec;

                        // Optional dates and measurements use TryParse, so values that are blank
                        // or invalid leave the participant's existing value in place.
                        if (DateTime.TryParse(dr["rxexpdate"].ToString(), out tempDt))
                            dmgs.Participants[i].ExpirationDate = tempDt;

                        if (DateTime.TryParse(dr["certDate"].ToString(), out tempDt))
                            dmgs.Participants[i].CertificationDate = tempDt;

                        if (DateTime.TryParse(dr["certenddate"].ToString(), out tempDt))
                            dmgs.Participants[i].EndDate = tempDt;

                        if (decimal.TryParse(dr["height"].ToString(), out tempDec))
                            dmgs.Participants[i].Height = tempDec;

                        if (decimal.TryParse(dr["weight"].ToString(), out tempDec))
                            dmgs.Participants[i].Weight = tempDec;

                        if (decimal.TryParse(dr["hct"].ToString(), out tempDec))
                            dmgs.Participants[i].Hematocrit = tempDec;

                        if (decimal.TryParse(dr["hgb"].ToString(), out tempDec))
                            dmgs.Participants[i].Hemoglobin = tempDec;

                        if (DateTime.TryParse(dr["measuredate"].ToString(), out tempDt))
                            dmgs.Participants[i].MedicalMeasurementDate = tempDt;

                        // Category and priority keep only their first character, and an empty
                        // value throws into the catch below.
                        dmgs.Participants[i].ProgramCategory = dr["category"].ToString()[0];
                        dmgs.Participants[i].Priority = dr["priority"].ToString()[0];

                    }

                }
                catch (Exception)
                {
                    dmgs = null;
                }
            }

            return dmgs;
        }

        /// <summary>
        /// Builds one row with the column names CreateDemographics reads from the household table.
        /// The income determination date is written as MM/dd/yyyy.
        /// </summary>
        private DataTable CreateHouseholdDemographicsDT(Demographics demo)
        {
            DataTable dt = new DataTable();
            DataRow dr = null;

            dt.Columns.Add("householdID");
            dt.Columns.Add("guardianFirst");
            dt.Columns.Add("guardianLast");
            dt.Columns.Add("guardianMI");
            dt.Columns.Add("address1");
            dt.Columns.Add("address2");
            dt.Columns.Add("city");
            dt.Columns.Add("state");
            dt.Columns.Add("zipCode");
            dt.Columns.Add("mailingAddress1");
            dt.Columns.Add("mailingCity");
            dt.Columns.Add("mailingZipCode");
            dt.Columns.Add("incomeDetermineDate");
            dt.Columns.Add("laName");
            dt.Columns.Add("laAddress1");
            dt.Columns.Add("laAddress2");
            dt.Columns.Add("laCity");
            dt.Columns.Add("laState");
            dt.Columns.Add("laZipCode");
            dt.Columns.Add("laPhone");
            dt.Columns.Add("laOfficialName");

            dr = dt.NewRow();

            dr["householdID"] = demo.FamilyID.ToString();
            dr["guardianFirst"] = demo.HeadOfHouseholdFirstName;
            dr["guardianLast"] = demo.HeadOfHouseholdLastName;
            dr["guardianMI"] = demo.HeadOfHouseholdMiddleInitial;
            dr["address1"] = demo.FamilyAddress1;
            dr["address2"] = demo.FamilyAddress2;
            dr["city"] = demo.FamilyCity;
            dr["state"] = demo.FamilyState;
            dr["zipCode"] = demo.FamilyZip;
            dr["mailingAddress1"] = demo.FamilyMailingAddress1;
            dr["mailingCity"] = demo.FamilyMailingCity;
            dr["mailingZipCode"] = demo.FamilyMailingZip;
            dr["incomeDetermineDate"] = demo.DateOfLastIncomeDetermination.ToString("MM/dd/yyyy");
            dr["laName"] = demo.ClinicName;
            dr["laAddress1"] = demo.ClinicAddress1;
            dr["laAddress2"] = demo.ClinicAddress2;
            dr["laCity"] = demo.ClinicCity;
            dr["laState"] = demo.ClinicState;
            dr["laZipCode"] = demo.ClinicZip;
            dr["laPhone"] = demo.ClinicPhoneNumber;
            dr["laOfficialName"] = demo.ClinicOfficialName;

            dt.Rows.Add(dr);

            return dt;
        }

        /// <summary>
        /// Column order matters because CreateDemographics reads these fields by index 0 to 5. The
        /// captions are display text only.
        /// </summary>
        private DataTable CreateClientDemographicsDT(Demographics demo)
        {
            DataTable dt = new DataTable();
            DataRow dr = null;

            dt.Columns.Add("partid").Caption = "Participant ID";
            DataColumn dc = dt.Columns.Add("lastname");
            dc.Caption = "Last Name";
            dc = dt.Columns.Add("firstname");
            dc.Caption = "First Name";
            dc = dt.Columns.Add("mi");
            dc.Caption = "Middle Init";
            dc = dt.Columns.Add("dob");
            dc.Caption = "Birthdate";
            dc = dt.Columns.Add("gender");
            dc.Caption = "Gender";

            // A participant is skipped when its ID written as text has only zeros. For example, 0
            // gives "0", which becomes " " and then "" and is skipped, while 100 gives "1  ",
            // which becomes "1" and is kept.
            for (int i = 0; i < demo.Participants.Count; i++)
            {
                // We won't add row if the DataRow is empty.
                if (demo.Participants[i].ParticipantID.ToString().Replace('0', ' ').Trim() == string.Empty) continue;
                
                dr = dt.NewRow();

                dr[0] = demo.Participants[i].ParticipantID;
                dr[1] = demo.Participants[i].LastName;
                dr[2] = demo.Participants[i].FirstName;
                dr[3] = demo.Participants[i].MiddleInitial;
                dr[4] = demo.Participants[i].DateOfBirth.ToString("MM/dd/yyyy");
                dr[5] = demo.Participants[i].Gender;

                dt.Rows.Add(dr);
            }

            return dt;

        }

        /// <summary>
        /// Uses the same zero-ID skip as CreateClientDemographicsDT, so both tables hold the same
        /// participants in the same order.
        /// </summary>
        private DataTable CreateClientCertificationsDT(Demographics demo)
        {
            DataTable dt = new DataTable();
            DataRow dr = null;

            dt.Columns.Add("partid").Caption = "Participant ID";
            dt.Columns.Add("risk1").Caption = "Risk 1";
            dt.Columns.Add("risk2").Caption = "Risk 2";
            dt.Columns.Add("risk3").Caption = "Risk 3";
            dt.Columns.Add("foodpkg").Caption = "Food Package";
            dt.Columns.Add("rxexpdate").Caption = "Rx Expiration Date";
            dt.Columns.Add("certDate").Caption = "Certification Date";
            dt.Columns.Add("certenddate").Caption = "Cert. Exp. Date";
            dt.Columns.Add("height").Caption = "Height";
            dt.Columns.Add("Weight").Caption = "weight";
            dt.Columns.Add("hct").Caption = "Hematocrit";
            dt.Columns.Add("hgb").Caption = "Hemoglobin";
            dt.Columns.Add("measuredate").Caption = "Measurement Date";
            dt.Columns.Add("category").Caption = "Category";
            dt.Columns.Add("priority").Caption = "Priority";

            for (int i = 0; i < demo.Participants.Count; i++)
            {
                // We won't add row if the DataRow is empty.
                if (demo.Participants[i].ParticipantID.ToString().Replace('0', ' ').Trim() == string.Empty) continue;

                dr = dt.NewRow();

                dr["partid"] = demo.Participants[i].ParticipantID;
                dr["risk1"] = demo.Participants[i].RiskFactor1;
                dr["risk2"] = demo.Participants[i].RiskFactor2;
                dr["risk3"] = demo.Participants[i].RiskFactor3;
                dr["foodpkg"] = demo.Participants[i].FoodPackage;
                dr["rxexpdate"] = demo.Participants[i].ExpirationDate.ToString("MM/dd/yyyy");  // prescription
                dr["certDate"] = demo.Participants[i].CertificationDate.ToString("MM/dd/yyyy");
                dr["certenddate"] = demo.Participants[i].EndDate.ToString("MM/dd/yyyy");       // exp. of cert.
                dr["height"] = demo.Participants[i].Height;
                dr["weight"] = demo.Participants[i].Weight;
                dr["hct"] = demo.Participants[i].Hematocrit;
                dr["hgb"] = demo.Participants[i].Hemoglobin;
                dr["measuredate"] = demo.Participants[i].MedicalMeasurementDate.ToString("MM/dd/yyyy");
                dr["category"] = demo.Participants[i].ProgramCategory;
                dr["priority"] = demo.Participants[i].Priority;

                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// Builds a single row with dates written as MM/dd/yyyy. The PAN is not included.
        /// </summary>
        private DataTable CreateCardStateDT(CardState cstate)
        {
            DataTable dt = new DataTable();
            DataRow dr = null;

            dt.Columns.Add("authdate");
            dt.Columns.Add("statusChgDate");
            dt.Columns.Add("statusChgReason");
            dt.Columns.Add("hotListLockDt");
            dt.Columns.Add("revokeReason");

            dr = dt.NewRow();

            dr["authdate"] = cstate.AuthorizationDate.ToString("MM/dd/yyyy");
            dr["statusChgDate"] = cstate.StatusChangeDate.ToString("MM/dd/yyyy");
            dr["statusChgReason"] = cstate.StatusChangeReason;
            dr["hotListLockDt"] = cstate.HotListLockDate.ToString("MM/dd/yyyy");
            dr["revokeReason"] = cstate.RevocationReason;

            dt.Rows.Add(dr);

            return dt;
        }

        /// <summary>
        /// Writes one row for each category/subcategory entry in list order. An empty list gives a
        /// table with columns but no rows.
        /// </summary>
        private DataTable CreateCatSubcatDT(List<CatSubcat> catSubcats)
        {
            DataTable dt = new DataTable();
            DataRow dr = null;

            dt.Columns.Add("cat");
            dt.Columns.Add("subcat");
            dt.Columns.Add("catdesc");
            dt.Columns.Add("subcatdesc");
            dt.Columns.Add("uom");

            foreach (CatSubcat cs in catSubcats)
            {
                dr = dt.NewRow();

                dr["cat"] = cs.Cat;
                dr["subcat"] = cs.SubCat;
                dr["catdesc"] = cs.CatDesc;
                dr["subcatdesc"] = cs.SubCatDesc;
                dr["uom"] = cs.UofM;

                dt.Rows.Add(dr);
            }

            return dt;
        }
        #endregion


        #region Implementation of IEDISCardReader
        /// <summary>
        /// Reads and writes the server's adminMode property directly. No value is cached in this
        /// class.
        /// </summary>
        public bool adminMode
        {
            get
            {
                return (bool)COMType.InvokeMember("adminMode",
                    BindingFlags.GetProperty, null, _server, new object[] { });
            }
            set
            {
                COMType.InvokeMember("adminMode",
                    BindingFlags.SetProperty, null, _server, new object[] { value });
            }
        }
        #endregion

        #region Implementation of IEDISCardReaderPrinter
        /// <summary>
        /// Hard-wired to true. Printing is done by PrintReceipt.
        /// </summary>
        public bool SupportsPrinter
        {
            get { return true; }
        }
        #endregion

        #region Implementation of IEDISCardReaderMagneticStripe
        /// <summary>
        /// Try to read a mag stripe
        /// </summary>
        /// <returns></returns>
        public List<MagneticStripe> ReadMagneticStripe()
        {
            // Stays null when the call fails, when no table is returned or when the table has
            // fewer than two columns. A table with no rows gives an empty list.
            List<MagneticStripe> lms = null;

            int i = (int)COMType.InvokeMember("ReadMagneticStripe"
                   , BindingFlags.InvokeMethod, null, _server,null);

            GetResults();

            if (i == SUCCESS)
            {
                DataTable dt = _lastDataTable;
                if (dt != null)
                {
                    if (dt.Columns.Count >= 2)
                    {
                        lms = new List<MagneticStripe>();
                        for (int j = 0; j < dt.Rows.Count; j++)
                        {
                            MagneticStripe ms = new MagneticStripe();

                            // These are unboxing casts. Column 0 must hold an int and column 1 a
                            // string, or the cast throws.
                            ms.TrackNumber = (int)dt.Rows[j][0];
                            ms.TrackData = (string)dt.Rows[j][1];

                            lms.Add(ms);
                        }
                    }
                }
            }
            return lms;
        }
        #endregion


        /// <summary>
        /// Clear all client data
        /// </summary>
        public void ClearAllData()
        {
            // The return value is ignored; the outcome is reported through ProcessingResult.
            COMType.InvokeMember("ClearAllData",
                BindingFlags.InvokeMethod, null, _server, null);

            GetResults();
        }

        public void ClearBenefits()
        {
            // The return value is ignored; the outcome is reported through ProcessingResult.
            COMType.InvokeMember("ClearBenefits",
              BindingFlags.InvokeMethod, null, _server, null);

            GetResults();
        }

        /// <summary>
        /// The language code is passed through unchanged. ProcessingResult is not refreshed.
        /// </summary>
        public void SetLanguage(int langCode)
        {
            object[] args = new object[] { langCode };
            COMType.InvokeMember("SetLanguage",
                BindingFlags.InvokeMethod, null, _server, args);
        }

                
            /// <summary>
            /// Private shortcuts that read and write the matching fields of _processingResult.
            /// </summary>
            private string LastErrorMessage
            {
                get{return _processingResult.LastErrorMessage;}
                set{_processingResult.LastErrorMessage = value;}
            }
            private string LastResult
            {
                get { return _processingResult.LastResult; }
                set { _processingResult.LastResult = value; }
            }
            private bool LastSuccess
            {
                get { return _processingResult.LastSuccess; }
                set { _processingResult.LastSuccess = value; }
            }
            private Exception LastProcessingException
            {
                get { return _processingResult.LastException; }
                set { _processingResult.LastException = value; }
            }
 
    }
}
