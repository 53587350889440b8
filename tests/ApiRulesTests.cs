/*
 * Unit tests for the API's value rules. They cover how schedules match times, how arguments
 * flatten into bracketed names, and how query strings split. They also check translation lookups,
 * the display-text fallback order for contacts and numbers, how settings read and change values,
 * and how URLs are built and escaped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using DravaVia.API;
using DravaVia.API.Data;
using Xunit;

namespace DravaVia.Tests
{
    public class ApiRulesTests
    {
        /// <summary>
        /// Parses test JSON into a JsonObject, so numbers arrive as long and strings stay strings,
        /// as they do in server replies.
        /// </summary>
        private static JsonObject Json(string text) => SimpleJson.DeserializeObject<JsonObject>(text);

        [Fact]
        public void ScheduleMatchesDayAndHourWithSundayLast()
        {
            // Each entry is day:hour, with day 0 as Monday and 6 as Sunday, unlike DayOfWeek,
            // where Sunday is 0. Only the hour is matched: 9:59 on Monday falls in hour 9, while
            // Tuesday at 9:00 has no entry.
            var schedule = new Schedule("0:9,6:23");
            Assert.True(schedule.Contains(new DateTime(2026, 12, 14, 9, 59, 0)));   // Monday
            Assert.True(schedule.Contains(new DateTime(2026, 12, 13, 23, 0, 0)));   // Sunday
            Assert.False(schedule.Contains(new DateTime(2026, 12, 15, 9, 0, 0)));   // Tuesday
            Assert.Equal("0:9,6:23", schedule.ToString());
        }

        [Fact]
        public void PutFlattensNestedValuesAndQueryParametersJoinRepeats()
        {
            // Nested objects become bracketed names, so a → b → c gives "a[b][c]". The long 1
            // becomes "1", booleans become "1" and "0", and the date becomes an ISO-style text.
            // The originate metadata lands under meta[context][provider].
            var args = DravaViaAPI.MkArgs("a", new JsonObject { ["b"] = new JsonObject { ["c"] = 1L } })
                .Put("on", true)
                .Put("off", false)
                .Put("when", new DateTime(2020, 1, 2, 3, 4, 5))
                .Put("meta", DravaViaAPI.CreateOriginateMetadata("cmdline"));
            Assert.Equal("1", args["a[b][c]"]);
            Assert.Equal("1", args["on"]);
            Assert.Equal("0", args["off"]);
            Assert.StartsWith("2020-01-02T03:04:05", args["when"]);
            Assert.Equal("cmdline", args["meta[context][provider]"]);

            // Each pair is split at its first '=' only, so "b=x=y" gives "x=y" and "t=ab==" gives
            // "ab==". Repeated names join with commas ("1,2"), and a bare name like c gives an
            // empty string.
            var query = new Uri("http://host/x?a=1&a=2&b=x=y&c&t=ab==").QueryParameters();
            Assert.Equal("1,2", query["a"]);
            Assert.Equal("x=y", query["b"]);
            Assert.Equal("ab==", query["t"]);
            Assert.Equal("", query["c"]);
        }

        [Fact]
        public void GetStringKeepsUnknownNamesAndFillsPlaceholders()
        {
            // A name without a translation comes back unchanged, while ERR_NOTFOUND maps to its
            // text.
            Assert.Equal("hello", DravaViaAPI.GetString("hello"));
            Assert.Equal("not found", DravaViaAPI.GetString("ERR_NOTFOUND"));
            DravaViaAPI.SetTranslationValue("USER", "Ann");
            // {APPNAME} is filled with "DravaVia" and {USER} with the value set just above. The
            // extra pair replaces {N} with "7".
            Assert.Equal("TXT_DravaVia_Ann_7", DravaViaAPI.GetString("TXT_{APPNAME}_{USER}_{N}", "{N}", "7"));
        }

        [Fact]
        public void ContactAndNumberDisplayTextFallBackInOrder()
        {
            // For a company contact, the company field wins over name.
            var company = new Contact(null, Json("{\"uid\":\"c1\",\"type\":\"company\",\"name\":\"Ann\",\"company\":\"ACME\"}"));
            Assert.Equal("ACME", company.DisplayName());
            // With an empty name, the display name falls back to address1 and zip, joined by ", ".
            var person = new Contact(null, Json("{\"uid\":\"c2\",\"name\":\"\",\"address1\":\"Main St 1\",\"zip\":\"1234\"}"));
            Assert.Equal("Main St 1, 1234", person.DisplayName());
            // With no name or address, the uid is shown, and DisplayAddress returns the caller's
            // default.
            Assert.Equal("c3", new Contact(null, Json("{\"uid\":\"c3\"}")).DisplayName());
            Assert.Equal("-", new Contact(null, Json("{\"uid\":\"c3\"}")).DisplayAddress("-"));

            // The description and the country code are joined. Without a description, only the
            // country is shown and the code is dropped. An empty object gives "".
            Assert.Equal("Mobile, DE", new NumberDetails(null, Json("{\"description\":\"Mobile\",\"country_code\":\"DE\"}")).ToString());
            Assert.Equal("Germany", new NumberDetails(null, Json("{\"country\":\"Germany\",\"country_code\":\"DE\"}")).ToString());
            Assert.Equal("", new NumberDetails(null, Json("{}")).ToString());
        }

        [Fact]
        public void SettingsSanitizeAndReadValuesAsTheServerSendsThem()
        {
            var settings = new DravaViaSettings("sources", "s1", "uid");
            // The server may send flags as the number 1 or the text "0", and AsBool reads both. A
            // missing name returns the given default.
            settings.SetAllValues(Json("{\"enabled\":1,\"name\":\"x\",\"off\":\"0\"}"));
            Assert.True(settings.AsBool("enabled", false));
            Assert.False(settings.AsBool("off", true));
            Assert.True(settings.AsBool("missing", true));
            Assert.Equal("x", settings.AsString("name", ""));

            var changes = new List<string>();
            settings.Changed += (name, oldValue, newValue) => changes.Add(name + "=" + oldValue + ">" + newValue);
            // A remote change updates the stored value and raises Changed with the old and new
            // values.
            settings.RemotelyChangedValue("name", "x", "y");
            Assert.Equal("y", settings.AsString("name", ""));
            Assert.Equal(new[] { "name=x>y" }, changes);

            // Sanitize turns true into "1", null into "", and dates into their ToDravaViaString
            // form.
            Assert.Equal("1", DravaViaSettings.Sanitize(true));
            Assert.Equal("", DravaViaSettings.Sanitize(null));
            Assert.Equal(new DateTime(2020, 1, 2).ToDravaViaString(), DravaViaSettings.Sanitize(new DateTime(2020, 1, 2)));
        }

        [Fact]
        public void MakeUrlBuildsAnEscapedAddressUnderTheApi()
        {
            using var api = new DravaViaAPI("key", "", "", "test");
            // The path is appended under /api of the fixed base address with port 443. In the
            // query, the space becomes %20 and '+' becomes %2B, so the number keeps its plus sign.
            var url = DravaViaAPI.MakeUrl("/notify/x", new Dictionary<string, string> { ["a"] = "b c", ["n"] = "+49" });
            Assert.Equal("https://www.api-server.example:443/api/notify/x?a=b%20c&n=%2B49", url);
        }
    }
}
