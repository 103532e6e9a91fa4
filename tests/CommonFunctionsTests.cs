/*
 * Writes and reads INI values through CommonFunctions and reads a package version, with each test
 * working in its own temporary folder.
 */
using System.IO;
using System.Text;
using GalviTec;
using Xunit;

/// <summary>
/// CommonFunctions against the INI stand-in for kernel32, on files in a new folder.
/// </summary>
public class CommonFunctionsTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void WriteThenReadProfile()
    {
        var common = new CommonFunctions();
        string ini = Path.Combine(folder, "settings.ini");

        common.WriteProfile("Main", "Color", "red", ini);
        common.WriteProfile("Other", "Speed", "2", ini);
        // Writing Main/Color again replaces the value instead of adding a key, so the read returns
        // blue.
        common.WriteProfile("Main", "Color", "blue", ini);
        var value = new StringBuilder(255);
        common.GetProfile("Main", "Color", "none", value, 255, ini);
        var names = new byte[64];
        common.GetAllSection(names, names.Length, ini);

        Assert.Equal("blue", value.ToString());
        // Section names come back zero-terminated with one extra zero at the end: 4+1 bytes for
        // Main, 5+1 for Other and 1 more make the 12 bytes compared.
        Assert.Equal("Main\0Other\0\0", Encoding.ASCII.GetString(names, 0, 12));
    }

    [Fact]
    public void ReadVersionIni()
    {
        var common = new CommonFunctions();
        string ini = Path.Combine(folder, "package.ini");
        File.WriteAllText(ini, "[ROGFWUpdate]\nVersion = 2.05\n");

        Assert.Equal("2.05", common.readversionini(ini));
        // A missing file yields "0".
        Assert.Equal("0", common.readversionini(Path.Combine(folder, "missing.ini")));
    }
}
