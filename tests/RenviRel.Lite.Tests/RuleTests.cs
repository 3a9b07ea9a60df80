using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RenviRel.Local;
using Xunit;

namespace RenviRel.Lite.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("۱۲۳۴", "1234")]
        [InlineData("١٢٣٤٥", "12345")]
        [InlineData("1234567890123456", "1234567890123456")]
        [InlineData("12345678901234567", null)]
        [InlineData("123", null)]
        [InlineData("12 34", null)]
        [InlineData(null, null)]
        public void PinNormalizesDigitSetsWithinLengthBounds(string input, string expected) { Assert.Equal(expected, PasswordPreference.Normalize(input)); }

        [Fact]
        public void PinSavesLoadsClearsAndRefusesBadValue()
        {
            Support.FreshData();
            PasswordPreference.Save("۱۲۳۴۵");
            Assert.Equal("12345", PasswordPreference.Load());
            PasswordPreference.Save(null);
            Assert.Null(PasswordPreference.Load());
            Assert.Equal("رمز باید بین ۴ تا ۱۶ رقم باشد.", Assert.Throws<ArgumentException>(() => PasswordPreference.Save("12a4")).Message);
        }

        [Theory]
        [InlineData("123 456 789", "123456789")]
        [InlineData("123-456-789", "123456789")]
        [InlineData("۱۲۳ ۴۵۶ ٧٨٩", "123456789")]
        [InlineData("12345678", null)]
        [InlineData("1234567890", null)]
        [InlineData("123.456.789", null)]
        public void DeviceCodeAcceptsSeparatorsAndPersianDigits(string input, string expected)
        {
            string code;
            Assert.Equal(expected != null, LocalEndpoint.TryDeviceCode(input, out code));
            if (expected != null) Assert.Equal(expected, code);
        }

        [Theory]
        [InlineData("192.168.1.20", true)]
        [InlineData("::1", true)]
        [InlineData("[::1]", true)]
        [InlineData("192.168.001.20", false)]
        [InlineData("10.1", false)]
        [InlineData("167772161", false)]
        [InlineData("224.0.0.1", false)]
        [InlineData("::ffff:239.1.1.1", false)]
        [InlineData("255.255.255.255", false)]
        [InlineData("0.0.0.0", false)]
        [InlineData("::", false)]
        [InlineData("ff02::1", false)]
        public void AddressIsStrictUnicastOnly(string input, bool accepted)
        {
            IPAddress address;
            Assert.Equal(accepted, LocalEndpoint.TryParse(input, out address));
        }

        [Fact]
        public void NearbyListDropsOwnDuplicateAndBadCodes()
        {
            Func<string, string, object> item = (code, name) => new Dictionary<string, object> { ["code"] = code, ["hostname"] = name };
            var result = NearbyDevice.Parse(new object[] {
                item("111111111", "self"), item("222222222", "b\nox"), item("222222222", "copy"), item("33333333x", "x"), item("4444", "y"),
                new Dictionary<string, object> { ["Code"] = "555555555", ["Hostname"] = "" }, "not a device" }, "111111111");
            Assert.Equal(new[] { "222222222 b ox", "555555555 دستگاه" }, result.Select(d => d.Code + " " + d.Hostname));
            Assert.Throws<InvalidOperationException>(() => NearbyDevice.Parse("123456789", null));
        }

        [Theory]
        [InlineData(null, "")]
        [InlineData("  home\r\npc ", "home  pc")]
        [InlineData("0123456789012345678901234567890123456789X", "0123456789012345678901234567890123456789")]
        public void FavoriteNameIsOneTrimmedLineOfFortyAtMost(string input, string expected) { Assert.Equal(expected, RecentItem.CleanName(input)); }

        [Theory]
        [InlineData("123456789", null, "123 456 789")]
        [InlineData("10.0.0.5", "", "10.0.0.5")]
        [InlineData("123456789", "office", "office")]
        public void RecentShowsNameElseFormattedCode(string code, string name, string expected) { Assert.Equal(expected, new RecentItem { Code = code, Name = name }.DisplayName); }
    }
}
