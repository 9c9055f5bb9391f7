/*
 * Unit checks of helpers that need no server: the JSON-array helpers over Settings,
 * Func.TimeAgeText reducing an age to one unit, and Deg.SubjToSymbol mapping subject names to
 * symbols and back. Only the settings test starts from Fresh and Stored, because it writes
 * settings.
 */
using System;
using System.Linq;
using Ixtefen;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class RulesTests
    {
        [Fact]
        public void SettingsJsonHelpers()
        {
            Fresh();
            Stored();
            Assert.Null(Settings.GetSetting("alerts"));
            Assert.Null(Settings.GetJsonSubSetting("alerts", "id"));
            // Deleting from a missing setting still reports true, with nothing to remove.
            Assert.True(Settings.DeleteJsonSubSettingWhere("alerts", "id", "1"));

            Settings.AppendSetting("alerts", true, "{\"id\":\"2\",\"a\":\"b\"}");
            Settings.AppendSetting("alerts", true, "{\"id\":\"1\",\"a\":\"a\"}");
            // true puts the item in front and false puts it at the end, so 2 then 1 at the front
            // and 3 at the end give 1,2,3.
            Settings.AppendSetting("alerts", false, "{\"id\":\"3\",\"a\":\"c\"}");
            Assert.Equal("1,2,3", string.Join(",", JArray.Parse(Settings.GetSetting("alerts")).Select(x => x["id"])));
            // Without a filter, the field is read from the first array item.
            Assert.Equal("1", Settings.GetJsonSubSetting("alerts", "id"));
            Assert.Equal("c", Settings.GetJsonSubSettingWhere("alerts", "a", "id", "3"));
            Assert.Null(Settings.GetJsonSubSettingWhere("alerts", "a", "id", "9"));
            Assert.Null(Settings.GetJsonSubSettingWhere("alerts", "nothing", "id", "1"));

            Assert.True(Settings.DeleteJsonSubSettingWhere("alerts", "id", "2"));
            Assert.Equal("1,3", string.Join(",", JArray.Parse(Settings.GetSetting("alerts")).Select(x => x["id"])));
            Settings.SetSetting("broken", "not json");
            // A value that is not JSON makes the delete return false and is left untouched.
            Assert.False(Settings.DeleteJsonSubSettingWhere("broken", "id", "1"));
            Assert.Equal("not json", Settings.GetSetting("broken"));
            Settings.DeleteSetting("broken");
            Assert.Null(Settings.GetSetting("broken"));
        }

        [Fact]
        public void TimeAgeTextTakesTheLargestUnit()
        {
            var now = DateTime.Now;
            Assert.Equal("قبل أقل من دقيقة", Func.TimeAgeText(now.AddSeconds(-20)));
            // Counts are whole units rounded down: 5.2 minutes shows 5, 75 days shows 2 months and
            // 400 days shows 1 year.
            Assert.Equal("قبل 5 دقيقة", Func.TimeAgeText(now.AddMinutes(-5.2)));
            Assert.Equal("قبل 3 ساعة", Func.TimeAgeText(now.AddHours(-3.1)));
            Assert.Equal("قبل 2 يوم", Func.TimeAgeText(now.AddDays(-2.1)));
            Assert.Equal("قبل 2 شهر", Func.TimeAgeText(now.AddDays(-75)));
            Assert.Equal("قبل 1 سنة", Func.TimeAgeText(now.AddDays(-400)));
            // A time in the future falls back to the under-a-minute text.
            Assert.Equal("قبل أقل من دقيقة", Func.TimeAgeText(now.AddHours(2)));
        }

        [Fact]
        public void SubjectSymbolsMapBothWays()
        {
            // AE swaps names for symbols and the Ḫ, ḹ and Ṹ separators for @, ! and $, and a mark
            // written as ! becomes *.
            Assert.Equal("d@re@T1!85!$d@ar@T1!*!", Deg.SubjToSymbol("dḪالرياضياتḪT1ḹ85ḹṸdḪاللغة العربيةḪT1ḹ!ḹ", "AE"));
            // EA turns symbols back into names and keeps the separators.
            Assert.Equal("d@الرياضيات@T1!85!$d@اللغة العربية@T1", Deg.SubjToSymbol("d@re@T1!85!$d@ar@T1", "EA"));
            // An unknown direction returns the input as it is.
            Assert.Equal("re@ar", Deg.SubjToSymbol("re@ar", "XX"));
        }
    }
}
