/*
 * Covers RMParameter: typed reads with defaults, SetValue against Add for a repeated name, the
 * static RMExtensions forms of the same calls, XML round trips through the constructor and Values,
 * refusal of XML with a DTD, and the text form from ToTxt.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TORLATIX.ValvaRia.RM.Tests
{
    public class RMParameterTests
    {
        [Fact]
        public void TypedReadsFollowTheirRules()
        {
            var p = new RMParameter();
            p.Add("number", "42");
            p.Add("text", "abc");
            p.Add("one", "1");
            p.Add("word", "true");
            p.Add("list", new List<string> { "a", "b" }.ToXml());

            Assert.Equal(42, p.GetInt("number"));
            // Text that is not a number gives the default, 7, just as an absent name gives 5.
            Assert.Equal(7, p.GetInt("text", 7));
            Assert.Equal(5, p.GetInt("absent", 5));

            // "1" reads as true, while "true" reads as false even with a default of true.
            Assert.True(p.GetBoolean("one"));
            Assert.False(p.GetBoolean("word", true));
            Assert.True(p.GetBoolean("absent", true));

            Assert.Equal(new[] { "a", "b" }, p.GetStringList("list"));
            // A value that is not list XML gives an empty list rather than an error.
            Assert.Empty(p.GetStringList("text"));
            Assert.Equal("abc", p.GetValue("text"));
            Assert.Equal("x", p.GetValue("absent", "x"));
        }

        [Fact]
        public void SetValueKeepsNamesUniqueWhileAddAppends()
        {
            var p = new RMParameter();
            p.SetValue("key", "a");
            p.SetValue("key", "b");
            RMExtensions.SetValue(p, "key", "c");
            // Three sets of one name leave a single entry holding the last value.
            Assert.Single(p.Entry);
            Assert.Equal("c", RMExtensions.GetValue(p, "key"));

            // Add appends a second entry with the same name instead of replacing the first.
            p.Add("key", "d");
            Assert.Equal(2, p.Entry.Count);
            Assert.True(p.ContainsKey("key") && p.Contains("key") && RMExtensions.Contains(p, "key"));
            // The static GetValue without a default throws NullReferenceException for an absent
            // name.
            Assert.Throws<NullReferenceException>(() => RMExtensions.GetValue(p, "absent"));

            p.Clear();
            Assert.False(p.ContainsKey("key"));
        }

        [Fact]
        public void XmlRoundTripsThroughConstructorAndValues()
        {
            var p = new RMParameter();
            p.SetValue("name", "value");
            p.SetValue("count", "3");
            string xml = p.ToXml();

            var parsed = new RMParameter(xml);
            Assert.Equal("value", parsed.GetValue("name"));
            Assert.Equal(3, parsed.GetInt("count"));

            var replaced = new RMParameter();
            replaced.SetValue("old", "x");
            // Values replaces every existing entry with those parsed from the XML and returns the
            // same instance.
            Assert.Same(replaced, replaced.Values(xml));
            Assert.False(replaced.ContainsKey("old"));
            Assert.Equal("value", RMExtensions.Values(new RMParameter(), xml).GetValue("name"));
        }

        [Fact]
        public void XmlWithADtdIsRefused()
        {
            const string dtd = "<?xml version=\"1.0\"?><!DOCTYPE a [<!ENTITY e \"boom\">]>";
            string xml = dtd + "<ArrayOfRMParameterEntry><RMParameterEntry><EntryName>&e;</EntryName></RMParameterEntry></ArrayOfRMParameterEntry>";

            // All three parsers reject the document with an InvalidOperationException or a
            // subclass of it.
            Assert.ThrowsAny<InvalidOperationException>(() => new RMParameter(xml));
            Assert.ThrowsAny<InvalidOperationException>(() => new RMParameter().Values(xml));
            Assert.ThrowsAny<InvalidOperationException>(() => (dtd + "<ArrayOfString><string>&e;</string></ArrayOfString>").ToObject<List<string>>());
        }

        [Fact]
        public void ToTxtMasksPasswordsAndLeavesOutBlankAndNonStringValues()
        {
            var p = new RMParameter();
            p.Add("DB_PASSWORD", "secret");
            p.Add("user", "admin");
            p.Add("empty", " ");
            p.Add("nothing", null);
            p.Add("number", 3);

            // The password entry is masked, the blank, null and integer entries are left out, and
            // each kept entry ends with a newline in insertion order.
            Assert.Equal("[DB_PASSWORD,**PASSWORD**]" + Environment.NewLine + "[user,admin]" + Environment.NewLine, p.ToTxt());
        }
    }
}
