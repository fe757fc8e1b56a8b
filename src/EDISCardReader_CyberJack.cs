/*
 * Groups constants named for the CyberJack reader: user messages, date and time formats, limits,
 * and XML file and item names.
 */
using EDISDataDefinitions;

namespace EDISCardReaders
{
    public static class EDISCardReader_CyberJack
    {
        public const string DEFAULT_CODE = "00000";
        public const string FORMAT_BENEFIT_DATE = "MM/dd/yyyy";
        /// <summary>
        /// In .NET custom formats hh is the 12-hour clock, so 13:05 formats as 0105 with no AM/PM
        /// marker.
        /// </summary>
        public const string FORMAT_BENEFIT_TIME = "hhmm";
        /// <summary>
        /// The {0:MM/dd/yyyy} placeholder expects String.Format with a date argument, which renders
        /// as month/day/four-digit year, the same layout as FORMAT_BENEFIT_DATE.
        /// </summary>
        public const string FOODSTRUCT_BAD_START_END_DATE = "First date to use and last date to use are not valid for benefit period starting on {0:MM/dd/yyyy}.";
        public const string FOODSTRUCT_OVERLAP_DATE = "The First Date to Use and Last Date to Use of two benefit periods overlap.";
        public const string FOODSTRUCT_BENEFITS_ORDER = "There is a structural error in benefits for period starting on {0:MM/dd/yyyy}.";
        public const string FOODSTRUCT_PERIOD_ORDER = "The benefits are not properly ordered on the card.";
        public const int MAX_FOOD_RECS = 4;
        /// <summary>
        /// TIMEOUT_MS and TIMEOUT_SEC express the same 60-second span, and CR_SESSION_NO_CARD
        /// spells out 60 seconds as literal text, so all three must change together.
        /// </summary>
        public const uint TIMEOUT_MS = 60000;
        public const uint TIMEOUT_SEC = 60;
        public const string CR_SESSION_NO_CONNECT = "Card reader session is not connected.";
        public const string CR_SESSION_NO_CARD = "No card was found in card reader after 60 seconds.";
        public const string CR_TERMINAL_NO_CONNECT = "Cannot connect to terminal. Please verify that card reader is connected to the computer.";
        public const string CR_TERMINAL_NO_VAILD = "A valid card reader authentication was not found.";
        public const string CR_TERMINAL_NO_START = "Could not start card monitor.";
        public const string CR_TERMINAL_NO_CARD = "Cannot connect to the card reader until a card is inserted.";
        public const string CR_NO_RESPONSE = "The card reader is unresponsive and may no longer function.  Please make sure card reader is functioning properly before attempting further card access.";
        public const string KER_CANCELLED = "PIN operation was cancelled.";
        public const string KER_TIMEOUT = "PIN operation timed-out.";
        public const string KER_NOT_READY = "Keypad was not ready.";
        public const string VSC_RESULT_LOCKED = "PIN is locked.";
        public const string VSC_RESULT_INVALID = "Invalid PIN entered.";
        /// <summary>
        /// Names for the keys XML file, where a CyberjackKey item carries state, pin, KEnc and KMac
        /// values.
        /// </summary>
        public const string FILE_KEYS = "CyberjackKeys.xml";
        public const string KEYS_KEY = "CyberjackKey";
        public const string KEYS_KEY_STATE = "state";
        public const string KEYS_KEY_PIN = "pin";
        public const string KEYS_KEY_KENC = "KEnc";
        public const string KEYS_KEY_KMAC = "KMac";
        /// <summary>
        /// Same pattern for the slots file, where each CyberjackSlot item pairs a state with a
        /// slot; both files use the name state.
        /// </summary>
        public const string FILE_SLOTS = "CyberjackSlots.xml";
        public const string SLOTS_SLOT = "CyberjackSlot";
        public const string SLOTS_SLOT_STATE = "state";
        public const string SLOTS_SLOT_SLOT = "slot";
        /// <summary>
        /// Mode names are held as text, the form in which Initialize receives its ebtMode argument.
        /// </summary>
        public const string EBTMODE_PROD = "PROD";
        public const string EBTMODE_TEST = "TEST";
        public const string EBTMODE_TRAIN = "TRAIN";
        public const string DEFAULT_BIN = "610393";
        public const string DEFAULT_STATE = "UT";
    }
}
