using System;
using System.Collections.Generic;
using TorsaTor;
using Xunit;

public class JsonTests
{
    [Fact]
    public void ParsesNestedShapesTheProgramReads()
    {
        object o = Json.Parse("{\"ok\":true,\"value\":{\"r1\":{\"name\":\"Vvx\",\"port\":8099,\"useHttps\":false}},\"list\":[1,\"a\",null]}");
        Assert.True(Json.B(o, "ok", false));
        object r1 = Json.Get(Json.Get(o, "value"), "r1");
        Assert.Equal("Vvx", Json.S(r1, "name"));
        Assert.Equal(8099, Json.I(r1, "port", 80));
        // A JSON boolean read through S comes back as lowercase text, not as a bool.
        Assert.Equal("false", Json.S(r1, "useHttps"));
        List<object> list = Json.AsArr(Json.Get(o, "list"));
        Assert.Equal(3, list.Count);
        Assert.Null(list[2]);
    }
}

public class JsonRulesTests
{
    [Fact]
    public void NumbersReReadAsLongAndStayPlainDigits()
    {
        object o = Json.Parse("{\"createdAt\":1765000000123,\"price\":1500.0}");
        // Every number parses as a double, yet S and ToString still give the plain digits of
        // 1765000000123, so it reads back as a long.
        Assert.IsType<double>(Json.Get(o, "createdAt"));
        Assert.Equal("1765000000123", Json.S(o, "createdAt"));
        Assert.Equal(1765000000123L, long.Parse(Json.Get(o, "createdAt").ToString()));
        // Past the int range I keeps the default instead of throwing.
        Assert.Equal(7, Json.I(o, "createdAt", 7));
        Assert.Equal(1500, Json.I(o, "price", 0));
    }

    [Fact]
    public void BoolsReadBackAsLowercaseText()
    {
        object o = Json.Parse("{\"disabled\":true,\"dynamic\":\"yes\",\"x\":false}");
        Assert.Equal("true", Json.S(o, "disabled"));
        Assert.Equal("false", Json.S(o, "x"));
        Assert.True(Json.B(o, "dynamic", false));
        // S on a value that is not an object returns the given default.
        Assert.Equal("d", Json.S(new List<object>(), "k", "d"));
    }

    [Fact]
    public void EscapeRoundTripsThroughParse()
    {
        // The string covers a quote, a backslash, CR, LF, a tab, a control character and a
        // non-ASCII letter, all of which Escape must encode for Parse to restore.
        string s = "a\"b\\c\r\n\t\u0001 é";
        object o = Json.Parse("{\"v\":\"" + Json.Escape(s) + "\"}");
        Assert.Equal(s, Json.S(o, "v"));
        Assert.Equal("", Json.Escape(null));
        Assert.Equal("x", Json.S(Json.Parse("{\"v\":\"\\u0078\"}"), "v"));
    }

    [Theory]
    [InlineData("{\"a\":1")]
    [InlineData("{\"a\" 1}")]
    [InlineData("[1,2,]")]
    [InlineData("{\"a\":tru}")]
    [InlineData("\"open")]
    [InlineData("{} x")]
    public void MalformedTextThrows(string text)
    {
        Assert.ThrowsAny<FormatException>(() => Json.Parse(text));
    }
}
