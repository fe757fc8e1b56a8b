/*
 * Stands in as a card reader, printer and magnetic stripe reader that reports an initialization
 * failure for each request. Every operation except IsTerminalOperational calls SetError with the
 * same message, built from the initialization-failure and connection-advice constants. It then
 * returns false, null or an empty string. The outcome is kept in one CardProcessingResult, which
 * callers read through ProcessingResult after each call. Because each call resets and rewrites
 * that object, only the latest call's outcome is available.
 */
using System;
using System.Collections.Generic;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    class EDISCardReaderDunsel : IEDISCardReader, IEDISCardReaderPrinter, IEDISCardReaderMagneticStripe
    {
        /// <summary>
        /// Both the getter and the setter record the failure. The setter discards the value, and
        /// the getter always reports false.
        /// </summary>
        public Boolean adminMode
        {
            get
            {
                SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                         WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");

                return false;
            }

            set
            {
                SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                         WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            }
        }

        /// <summary>
        /// This is created once and never reassigned, so a reference obtained from ProcessingResult
        /// reflects every later call.
        /// </summary>
        private CardProcessingResult _processingResult = new CardProcessingResult();

        /// <summary>
        /// These private wrappers forward to _processingResult, so SetError writes straight into
        /// the object that callers inspect.
        /// </summary>
        private string LastErrorMessage
        {
            get { return _processingResult.LastErrorMessage; }
            set { _processingResult.LastErrorMessage = value; }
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

        public CardProcessingResult ProcessingResult
        {
            get { return _processingResult; }
        }

        private System.Exception LastException
        {
            get { return _processingResult.LastException; }
            set { _processingResult.LastException = value; }
        }

        private void ClearError()
        {
            _processingResult.ClearErrors();
        }

        /// <summary>
        /// The order matters. ClearError resets the earlier outcome before the new message and
        /// result are written, and LastSuccess is derived last from the values just stored.
        /// </summary>
        private void SetError(string err = "", string result = "")
        {
            ClearError();
            LastErrorMessage = err;
            LastResult = result;
            // The message passed from every caller here is non-empty, so LastSuccess ends up
            // false. If the call used the empty defaults and no exception were stored, it would be
            // true.
            LastSuccess = LastException == null && string.IsNullOrEmpty(LastErrorMessage);
        }

        /// <summary>
        /// Reading this property records the failure, which replaces any earlier outcome in
        /// ProcessingResult.
        /// </summary>
        public Boolean SupportsPrinter
        {
            get
            {
                SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                         WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");

                return false;
            }
        }

        /// <summary>
        /// The PIN operations ignore pinAttempts and only record the failure.
        /// </summary>
        public void AssignNewPIN(Int32 pinAttempts)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        public void ChangePIN(Int32 pinAttempts)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        public void CheckPIN(Int32 pinAttempts)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        public void ClearAllData()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        public void ClearBenefits()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        public void Close()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        /// <summary>
        /// All arguments are ignored. The failure text is returned directly, so a caller can show
        /// it without reading ProcessingResult.
        /// </summary>
        public string Initialize(Boolean bEngLang, string binNumber = "", string panType = "", string stateAbbrev = "", string ebtMode = "")
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return LastErrorMessage;
        }

        /// <summary>
        /// This is the only operation that leaves ProcessingResult untouched. It sets the out value
        /// to true and returns false, so an earlier failure message stays in place.
        /// </summary>
        public Boolean IsTerminalOperational(out Boolean dunzel)
        {
            dunzel = true;
            return false;
        }

        public void Message(string msg) 
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        /// <summary>
        /// No receipt text is produced. The empty string carries no error, so check
        /// ProcessingResult for the failure.
        /// </summary>
        public string PrintReceipt()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return string.Empty;
        }

        /// <summary>
        /// The read operations return null, so callers must test for null before using the result.
        /// </summary>
        public AdminData ReadAdminData()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return null;
        }

        public List<BenefitsData> ReadBenefits()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return null;
        }

        public CardState ReadCardState()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return null;
        }

        public Demographics ReadDemographics()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return null;
        }

        public List<MagneticStripe> ReadMagneticStripe()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return null;
        }

        public void Release()
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        /// <summary>
        /// The input list is discarded, and nothing is stored.
        /// </summary>
        public void SetBenefits(List<BenefitsData> benes)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        public Boolean SetCardState(CardState cstate)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return false;
        }

        public bool SetCatSubCat(List<EDISDataDefinitions.CatSubcat> catSubcats)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return false;
        }

        public void SetLanguage(Int32 langCode)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
        }

        /// <summary>
        /// This returns string.Empty rather than the error text, unlike Initialize.
        /// </summary>
        public string SetMessages(List<CardMessage> dt)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return string.Empty;
        }

        /// <summary>
        /// The false return only signals failure; the message explaining it is in ProcessingResult.
        /// </summary>
        public Boolean WriteDemographics(Demographics demo)
        {
            SetError(WIC_Constants.INITIALIZATION_FAILURE + WIC_Constants.TIMEOUT_ERROR_MSG +
                     WIC_Constants.TIMEOUT_ERROR_MSG_UNPLUGGED, "");
            return false;
        }
    }
}
