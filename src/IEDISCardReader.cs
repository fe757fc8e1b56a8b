/*
 * Contract for every card reader the factory can return, covering PIN handling, reading and
 * writing card data, card state, messages and language.
 */
using System;
using System.Collections.Generic;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    public interface IEDISCardReader
    {
        bool adminMode { get; set; }
        void AssignNewPIN(Int32 pinAttempts);
        void ChangePIN(Int32 pinAttempts);
        void CheckPIN(Int32 pinAttempts);
        void Close();
        CardProcessingResult ProcessingResult { get; }
        List<BenefitsData> ReadBenefits();
        void Release();
        Boolean SetCardState(CardState cstate);
        /// <summary>
        /// The optional text parameters default to empty strings.
        /// </summary>
        String Initialize(Boolean bEngLang, String binNumber = "", String panType = "", String stateAbbrev = "", String ebtMode = "");
        String SetMessages(List<CardMessage> dt);
        void Message(String msg);
        AdminData ReadAdminData();
        Demographics ReadDemographics();
        Boolean WriteDemographics(Demographics demo);
        CardState ReadCardState();
        void SetBenefits(List<BenefitsData> benes);
        void ClearAllData();
        void ClearBenefits();
        /// <summary>
        /// The factory accepts a reader when this returns true or when it sets the out flag true;
        /// either one is enough.
        /// </summary>
        Boolean IsTerminalOperational(out Boolean dunzel);
        void SetLanguage(Int32 langCode);
    }
}
