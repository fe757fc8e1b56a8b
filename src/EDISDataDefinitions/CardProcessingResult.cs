/*
 * Records the outcome of the last card operation: its error message, result text, success flag and
 * any exception.
 */
using System;

namespace EDISDataDefinitions
{
    public class CardProcessingResult
    {
        public string LastErrorMessage { get; set; }
        public string LastResult { get; set; }
        public bool LastSuccess { get; set; }
        public Exception LastException { get; set; }

        public CardProcessingResult()
        {
            // A new result starts cleared, so LastSuccess is true until something sets it to
            // false.
            ClearErrors();
        }

        public void ClearErrors()
        {
            LastErrorMessage = string.Empty;
            LastResult = string.Empty;
            LastSuccess = true;
            LastException = null;
        }
    }
}
