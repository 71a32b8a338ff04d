using System;

namespace RenleVik
{
    enum ErrorType
    { 
        ECMD = 0,
        EBUSY = 1,
        EFORMAT = 2,
        EDOESNOTEXIST = 3,
        EINUSE = 4,
        EINVFILE = 5,
        EDATALYTENTRY = 6,
        EBADPARM = 7,
        EFILE = 8,
        EPASSWORD = 9
    }

    public enum checkType
    {
        CHECK = 1,
        TABLE = 2 // This is a table number
    }

    class CheckNumber
    {
        public int number; // this is the checknumber or tablenumber
        public checkType type; // do you want the suspended check or the table
        // Constructor
        public CheckNumber()
        {
            type = Form1.defaultCheckType;
            number = 0;
        }
        // Default the tostring
        public override string ToString()
        {
            string str = "";
            str += type.ToString();
            str += " : ";
            str += number;
            return str;
        }
        // Quick parser of formed string
        public static CheckNumber Parse(string str)
        {
            // Starts from the default type and 0, so null, empty or a plain number such as "42"
            // keeps Form1.defaultCheckType.
            CheckNumber check = new CheckNumber();
            if (string.IsNullOrEmpty(str))
                return check;
            // Try to parse as an integer, this is the legacy way (Just number)
            if (Int32.TryParse(str, out check.number))
                return check;
            // Check to see if it is a table
            if ((str[0] == 't') || (str[0] == 'T'))
                check.type = checkType.TABLE;
            else
                check.type = checkType.CHECK; // not a table at all
            // Try and do the rest
            string number = str.Substring(1);
            // The first character is always dropped, so any prefix other than t or T means a
            // check: "T12" gives TABLE 12, "c7" gives CHECK 7, "T" alone gives TABLE 0.
            if (!Int32.TryParse(number, out check.number))
                check.number = 0; // If you did not enter a valid number than return 0
            return check;
        }
    }
}
