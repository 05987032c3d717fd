/*
 * Checks MyFormat's text helpers. A date formats with a three-letter month, with or without the
 * time in brackets, or as day and month only. Double quotes are escaped while slashes stay. A date
 * whose month is written out in full is rejected.
 */
using epswebapp.Util;
using System;
using Xunit;

namespace epswebapp.Tests
{
    public class MyFormatTests
    {
        [Fact]
        public void SystemDateIsShownWithTheMonthFromResourcesWithOrWithoutTime()
        {
            DateTime date = new DateTime(2019, 1, 5, 14, 3, 9);

            Assert.Equal("05 Jan 2019 (14:03:09)", MyFormat.ConvertSystemDateToLocalizedDate(date, true));
            Assert.Equal("05 Jan 2019", MyFormat.ConvertSystemDateToLocalizedDate(date, false));
            Assert.Equal("05 Jan", MyFormat.ConvertSystemDateToLocalizedShortDate(date));
            // DateTime.MinValue gives an empty string, not a formatted minimum date.
            Assert.Equal("", MyFormat.ConvertSystemDateToLocalizedDate(DateTime.MinValue, true));
        }

        [Fact]
        public void DoubleQuotesAreEscapedForDisplayAndSlashesKept()
        {
            Assert.Equal("a/b &quot;c&quot;", MyFormat.ReplaceSpecialCharactors("a/b \"c\""));
        }

        [Fact]
        public void AnUnknownMonthIsNotALocalizedDate()
        {
            Assert.Throws<FormatException>(() => MyFormat.ConvertLocalizedDateToSystemDate("07 March 2024"));
        }
    }
}
