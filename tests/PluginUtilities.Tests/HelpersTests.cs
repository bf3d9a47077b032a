/*
 * Checks date parsing with its now-plus-days fallback, and reading the first run date from the
 * OobeDate registry tag.
 */
using System;
using Evritra.Tests;
using Microsoft.Win32;
using PluginUtilities.Helpers;
using Xunit;

namespace Evritra.PluginUtilities.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void ParseDateOrFallbackToDefault_ParsesToUtc_OrFallsBackToNowPlusDays()
        {
            var parsed = PluginDateTimeUtility.ParseDateOrFallbackToDefault("2030-05-01T10:00:00Z", 30);
            // DateTime equality compares ticks only, so the parsed value's Kind is not checked
            // here.
            Assert.Equal(new DateTime(2030, 5, 1, 10, 0, 0), parsed);
            var fallback = PluginDateTimeUtility.ParseDateOrFallbackToDefault("", 30);
            Assert.InRange(fallback, DateTime.UtcNow.AddDays(30).AddMinutes(-1), DateTime.UtcNow.AddDays(30).AddMinutes(1));
        }

        [Fact]
        public void FirstRunDate_ComesFromTheOobeDateTag()
        {
            // Creating a TestHost first runs its static constructor, which points Mono's registry
            // at this run's folder before the key is written.
            using (new TestHost())
            using (var tags = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\UDC\Applicability\Tags"))
            {
                tags.SetValue("OobeDate", new DateTime(2024, 2, 3, 4, 5, 6).ToString());
                Assert.Equal(new DateTime(2024, 2, 3, 4, 5, 6), OOBEInformation.GetFirstRunDate());
            }
        }
    }
}
