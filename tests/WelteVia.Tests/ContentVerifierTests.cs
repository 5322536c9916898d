/*
 * Covers ContentVerifier's numeric version comparison and its reading of a car's version from a
 * loosely written ui_car.json.
 */
using WelteVia.Services;
using Xunit;

namespace WelteVia.Tests;

public class ContentVerifierTests
{
    [Fact]
    public void Versions_ignore_leading_zeros()
    {
        Assert.Equal(0, ContentVerifier.CompareVersions("007", "7"));
        // Each part is compared as a number, so 2.01 and 2.1 are equal and neither counts as
        // newer.
        Assert.False(ContentVerifier.IsServerVersionNewer("2.01", "2.1"));
    }

    [Fact]
    public void ReadLocal_reads_version_from_ui_car_json_with_trailing_comma_or_line_comment()
    {
        var ac = Directory.CreateTempSubdirectory("wv-cv-").FullName;
        try
        {
            var ui = Path.Combine(ac, "content", "cars", "car_a", "ui");
            Directory.CreateDirectory(ui);
            // A trailing comma after the last property, which strict JSON rejects.
            File.WriteAllText(Path.Combine(ui, "ui_car.json"), "{\n  \"name\": \"Car A\",\n  \"version\": \"1.2\",\n}\n");
            var commented = Path.Combine(ac, "content", "cars", "car_b", "ui");
            Directory.CreateDirectory(commented);
            // A // line comment inside the object.
            File.WriteAllText(Path.Combine(commented, "ui_car.json"), "{\n  // tuned\n  \"name\": \"Car B\",\n  \"version\": \"1.0\"\n}");

            var map = ContentVerifier.ReadLocal(new[] { "car_a", "car_b" }, null, ac);

            Assert.True(map.Cars["car_a"].Found);
            Assert.Equal("1.2", map.Cars["car_a"].Version);
            // An equal version is not reported as newer.
            Assert.False(ContentVerifier.IsServerVersionNewer("1.2", map.Cars["car_a"].Version));
            Assert.Equal("1.0", map.Cars["car_b"].Version);
        }
        finally { Directory.Delete(ac, true); }
    }
}
