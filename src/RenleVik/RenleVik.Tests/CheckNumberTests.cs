/*
 * Checks CheckNumber.Parse: a T, t or C prefix picks the type, a bare number or empty text takes
 * Form1.defaultCheckType, which is static and so set first, and missing digits give number 0.
 */
using Xunit;

namespace RenleVik.Tests
{
    public class CheckNumberTests
    {
        [Theory]
        [InlineData("12", checkType.TABLE, 12)] // a bare number takes defaultCheckType
        [InlineData("t5", checkType.TABLE, 5)]
        [InlineData("C12", checkType.CHECK, 12)]
        [InlineData("Cx", checkType.CHECK, 0)]
        [InlineData("", checkType.TABLE, 0)]
        public void ParseRules(string text, checkType type, int number)
        {
            Form1.defaultCheckType = checkType.TABLE;
            CheckNumber check = CheckNumber.Parse(text);
            Assert.Equal(type, check.type);
            Assert.Equal(number, check.number);
        }
    }
}
