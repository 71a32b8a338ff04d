using System;
using System.Globalization;

namespace RenleVik
{
    // One payment to post to the till for a check or table
    class CheckPayment
    {
        public int amount; // minor units, as the bridge hands them
        public int gratuity; // minor units
        public string paymentType;
        public CheckNumber checkNum;

        // The till's payment command, amounts in units with two decimals
        public string GetXML()
        {
            // Invariant culture, so 1050 minor units always go out as 10.50 with a point. A null
            // paymentType gives an empty TYPE element.
            return String.Format(CultureInfo.InvariantCulture,
                                 "<PAYMENT><{0}>{1}</{0}><AMOUNT>{2:0.00}</AMOUNT><GRATUITY>{3:0.00}</GRATUITY><TYPE>{4}</TYPE></PAYMENT>\n",
                                 checkNum.type.ToString(),
                                 checkNum.number,
                                 amount / 100m,
                                 gratuity / 100m,
                                 paymentType);
        }
    }
}
