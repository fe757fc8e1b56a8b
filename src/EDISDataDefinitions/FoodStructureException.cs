/*
 * An exception that carries an integer Code alongside its message.
 */
using System;

namespace EDISDataDefinitions
{
    public class FoodStructureException : Exception
    {
        public int Code { get; }

        public FoodStructureException(string message, int code) : base(message)
        {
            Code = code;
        }
    }
}
