using System;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    public class WIC_Constants
    {
        // EDIS Overload mode 
        public const Int32 WIC_DEFAULT = 0;     //(no message displayed)
        public const Int32 WIC_WELCOME = 1;     //"Welcome" - Reiter, Frieden, Pefa, SCT3-3, Omni880
        public const Int32 WIC_TECH_REMOVE = 2; //"Tech-Remove" – Reiter**
        public const Int32 WIC_CANNOT_READTRACK = 3;    //"Cannot Read"  (use for EBT and WIC readers only)
        public const Int32 WIC_INSERT_CARD = 4; //"Insert Card" – Femto
        public const Int32 WIC_ENTER_PIN = 5;   //"Enter PIN" – Femto
        public const Int32 WIC_CARD_AUTHEN = 6; //"Card Authen"
        public const Int32 WIC_REMOVE_CARD = 7; //"Remove Crd"
        public const Int32 WIC_TECH_PROBLEMS = 8;   //"Tech-Prblm"
        public const Int32 WIC_CARD_INVALID = 9;    //"Invalid Crd"
        public const Int32 WIC_END_ADMIN_REMOVE = 10;//"Remove Crd" as used at the end of an EDIS Admin procedure too
        public const Int32 WIC_ACCESS_DENIED = 11;   //"Tech-Error"
        public const Int32 WIC_PIN_DISABLED = 12;   //"PIN  Invlid"  – Femto
        public const Int32 WIC_UNABLE_READ = 13;    //"Unable Read"
        public const Int32 WIC_CARD_ADMIN = 14;     //"Card Admin"
        public const Int32 WIC_CARD_NOT_AUTHEN = 15;//"Card Not"
        public const Int32 WIC_ASSIGN_PIN = 16;     //"Assign PIN"
        public const Int32 WIC_RE_ENTER_PIN = 17;   //"Reenter PIN"
        public const Int32 WIC_PIN_NOT_MATCH = 18;  //"PIN Prblm"
        public const Int32 WIC_PIN_VALID = 19;      //"PIN Valid" – Femto
        public const Int32 WIC_PIN_ASSIGNED = 20;   //"PIN Assigned"
        public const Int32 WIC_READING_CARD = 21;   //"Reading Crd"
        public const Int32 WIC_CANNOT_WRITE = 22;   //"Unable Write"
        public const Int32 WIC_DATA_READ = 23;      //"Data Read"
        public const Int32 WIC_WRITING_DATA = 24;   //"Writing Data"
        public const Int32 WIC_DATA_WRITTEN = 25;   //"Data Written"
        public const Int32 WIC_INVALID_PIN = 26;    //"Invalid PIN" – Omni200ML
        public const Int32 WIC_SLIDE_CARD = 27;     //"Slide Card" – Omni200ML
        public const Int32 WIC_READ_TRACK = 28;     //"Read Track" – Omni200ML
        public const Int32 WIC_PLEASE_WAIT = 29;     //"Please Wait" – Implementation of easy pass
        public const Int32 WIC_PIN_BLOCKED = 30;     // PIN blocked
        public const Int32 WIC_TIMEOUT = 31;

        public const string TIMEOUT_ERROR_MSG = " Please check your USB connection and make sure the card reader's power is on.";
        public const string TIMEOUT_ERROR_MSG_UNPLUGGED = " It may be necessary to restart the application.";
        public const string INITIALIZATION_FAILURE = " The card reader could not be initialized.";
    }
}
