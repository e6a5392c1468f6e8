using System.Globalization;
using UnityEngine;
using Xunit;

namespace Bonecraft.Tests;

public class JsonTests
{
    [Fact]
    public void ObjWritesEachKindOfValue()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a decimal comma
        try
        {
            Assert.Equal("{\"s\":\"a\\\"b\\\\c\\u000a\\u0001\",\"b\":true,\"f\":1.2346,\"g\":2,\"nan\":0,\"inf\":0,"
                + "\"d\":2.5,\"i\":[1,-2],\"v\":[1.5,-2,0.25],\"n\":null}",
                Json.Obj("s", "a\"b\\c\n\u0001", "b", true, "f", 1.23456f, "g", 2f, "nan", float.NaN,
                    "inf", float.NegativeInfinity, "d", 2.5, "i", new[] { 1, -2 }, "v", new Vector3(1.5f, -2, 0.25f),
                    "n", null, "trailing"));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
