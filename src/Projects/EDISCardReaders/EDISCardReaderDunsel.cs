using System;
using System.Collections.Generic;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    class EDISCardReaderDunsel : IEDISCardReader, IEDISCardReaderPrinter, IEDISCardReaderMagneticStripe
    {
        public Boolean adminMode
        {
            get
            {
                SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                         "It may be necessary to restart the application.", "");

                return false;
            }

            set
            {
                SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                         "It may be necessary to restart the application.", "");
            }
        }

        private CardProcessingResult _processingResult = new CardProcessingResult();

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

        private void SetError(string err = "", string result = "")
        {
            ClearError();
            LastErrorMessage = err;
            LastResult = result;
            LastSuccess = LastException == null && string.IsNullOrEmpty(LastErrorMessage);
        }

        public Boolean SupportsPrinter
        {
            get
            {
                SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                         "It may be necessary to restart the application.", "");

                return false;
            }
        }

        public void AssignNewPIN(Int32 pinAttempts)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public void ChangePIN(Int32 pinAttempts)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public void CheckPIN(Int32 pinAttempts)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public void ClearAllData()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public void ClearBenefits()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public void Close()
        {
           SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public string Initialize(Boolean bEngLang, string binNumber = "", string panType = "", string stateAbbrev = "", string ebtMode = "")
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return LastErrorMessage;
        }

        public Boolean IsTerminalOperational(out Boolean dunzel)
        {
            dunzel = true;
            return false;
        }

        public void Message(string msg) 
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public string PrintReceipt()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return string.Empty;
        }

        public AdminData ReadAdminData()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return null;
        }

        public List<BenefitsData> ReadBenefits()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return null;
        }

        public CardState ReadCardState()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return null;
        }

        public Demographics ReadDemographics()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return null;
        }

        public List<MagneticStripe> ReadMagneticStripe()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return null;
        }

        public void Release()
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public void SetBenefits(List<BenefitsData> benes)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public Boolean SetCardState(CardState cstate)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return false;
        }

        public bool SetCatSubCat(List<EDISDataDefinitions.CatSubcat> catSubcats)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return false;
        }

        public void SetLanguage(Int32 langCode)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
        }

        public string SetMessages(List<CardMessage> dt)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                     "It may be necessary to restart the application.", "");
            return string.Empty;
        }

        public Boolean WriteDemographics(Demographics demo)
        {
            SetError(" The card reader could not be initialized. Please check your USB connection and make sure the card reader's power is on. " +
                      "It may be necessary to restart the application.", "");
            return false;
        }
    }
}
