/*
 * Switches to de-DE, where the decimal separator is a comma, and checks that values still come out
 * in invariant form. It also checks that Firebird casts the date text back to the same text and
 * that hex turns back into the same bytes.
 */
using System;
using System.Globalization;
using System.Threading;
using SyncClientService.Helpers;
using Xunit;

namespace SyncClientService.Tests
{
    public class CultureTests
    {
        [Fact]
        public void ValuesTravelInOneFormWhateverTheCultureAndFirebirdReadsTheirDatesBack()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var date = Culture.GetStringOf(new DateTime(2026, 12, 1, 10, 30, 5, 123));
            Assert.Equal("12.5", Culture.GetStringOf(12.5m));
            // Sql formats the cast result with GetStringOf again, so equal text means no digits of
            // the fraction were lost.
            Assert.Equal(new[] { date }, SyncTest.Sql($"select cast('{date}' as timestamp) from rdb$database"));
            Assert.Null(Culture.GetStringOf(DBNull.Value));
            Assert.Null(Culture.StringToByteArray(null));
            Assert.Equal(new byte[] { 0x89, 0xAB }, Culture.StringToByteArray(Culture.GetStringOf(new byte[] { 0x89, 0xAB })));
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
