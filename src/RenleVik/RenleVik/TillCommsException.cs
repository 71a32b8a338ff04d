using System;

namespace RenleVik
{
    // A failure reported by the till (a FAILEDERROR answer or a reply that is not OK) or a check that is not open
    class TillCommsException : Exception
    {
        /// <summary>
        /// The constructor does not set this; it keeps its default until assigned.
        /// </summary>
        public ErrorType error;

        public TillCommsException(string message) : base(message)
        {
        }
    }
}
