/*
 * Checks how SysLicense turns the licence strings of the flow's global info into LicenseInfo
 * entries, how one licence counts whole days to or past its expiry, and how a count of expired
 * days maps to a wait time. All inputs are built in memory, so no back end is involved.
 */
using System;
using System.Linq;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys.Tests
{
    public class SysLicenseTests
    {
        [Fact]
        public void UpdateData_ReadsEachLicenceOfTheGlobalInfo()
        {
            // Each string is a '#'-separated list of "key=value" pairs; the asserts read key 1 as
            // the licence type, key 3 as the expiry date and key 91 as the business type, while
            // the second and third strings add an empty pair, a dashed date and malformed pairs.
            var global = new FlowGlobalInfo { LicenseCollection = new[] { "1=0#3=20251231#91=7", "1=4##3=2026-11-01", "1=9#=x#3=#abc=1" } };
            var license = new SysLicense();

            license.UpdateData(new FlowConfigInfo { FlowConfigProvider = new FlowConfigProvider { GlobalInfo = global } });

            Assert.True(license.IsUpdated);
            // LicenseCollction keeps the order of the strings, which is why the entries can be
            // checked by index.
            SysLicense.LicenseInfo[] infos = license.LicenseCollction.ToArray();
            Assert.Equal(SysLicense.LicenseType.SystemLicense, infos[0].LicenseType);
            Assert.Equal(7, infos[0].GetBusinType());
            Assert.Equal(new DateTime(2025, 12, 31), infos[0].GetExpiredTime());
            Assert.Equal(SysLicense.LicenseType.BusinessLicense, infos[1].LicenseType);
            // The second licence has no key 91, so GetBusinType falls back to 0.
            Assert.Equal(0, infos[1].GetBusinType());
            // A dashed date parses to the same kind of value as the compact yyyyMMdd form of the
            // first licence.
            Assert.Equal(new DateTime(2026, 11, 1), infos[1].GetExpiredTime());
            // "=x", "3=" and "abc=1" add no field.
            Assert.Equal(SysLicense.LicenseType.Other, infos[2].LicenseType);
            Assert.Equal(new[] { 1 }, infos[2].DataCollection.Keys);
            // With key 3 absent the expiry date is not defaulted; reading it throws
            // FormatException.
            Assert.Throws<FormatException>(() => infos[2].GetExpiredTime());
        }

        [Fact]
        public void IsExpired_CountsWholeDaysEitherWay()
        {
            // The licence expires on 2025-12-31, so each date below lies ten whole days away from
            // it.
            var info = new SysLicense.LicenseInfo("1=0#3=20251231");
            int days;

            // On 2026-01-10 at noon the licence is ten days past expiry; the noon hours do not add
            // a partial day.
            Assert.True(info.IsExpired(new DateTime(2026, 1, 10, 12, 0, 0), out days));
            Assert.Equal(10, days);
            // On 2025-12-21 the licence is still valid, and days again comes out as a positive 10
            // rather than a negative count.
            Assert.False(info.IsExpired(new DateTime(2025, 12, 21), out days));
            Assert.Equal(10, days);
        }

        /// <summary>
        /// Expired-day counts of 30, 40, 50, 100 and 121 give 600, 1200, 1800, 2400 and 3600, and
        /// 90 shares 50's band at 1800.
        /// </summary>
        [Theory]
        [InlineData(30, 600)]
        [InlineData(40, 1200)]
        [InlineData(50, 1800)]
        [InlineData(90, 1800)]
        [InlineData(100, 2400)]
        [InlineData(121, 3600)]
        public void GetWaitTimeFromExpiredDays_Bands(int expiredDays, int waitTime)
        {
            Assert.Equal(waitTime, new SysLicense().GetWaitTimeFromExpiredDays(expiredDays));
        }
    }
}
