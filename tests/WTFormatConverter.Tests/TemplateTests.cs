/*
 * Round-trips a Template through a .tpml file named by a fresh GUID in the temp folder. It also
 * checks that a missing or foreign file makes LoadTemplate return false without changing the
 * template. Dispose deletes the file after each test.
 */
using System;
using System.IO;
using Xunit;

namespace WTFormatConverter.Tests
{
  public class TemplateTests : IDisposable
  {
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tpml");

    public void Dispose()
    {
      File.Delete(path);
    }

    [Fact]
    public void SavedTemplateLoadsBackAllFiveValues()
    {
      var saved = new Template
      {
        ConvertType = EConvertType.Regex,
        SeparatorType = ESeparatorType.Etc,
        RegexString = @"^(\w+)<(.*)&",
        SeparatorString = " ",
        TemplateString = "INSERT %0%;\r\n\t%1% = '%0%'",
      };
      saved.SaveTamplate(path);

      var loaded = new Template();
      Assert.True(loaded.LoadTemplate(path));
      Assert.Equal(EConvertType.Regex, loaded.ConvertType);
      Assert.Equal(ESeparatorType.Etc, loaded.SeparatorType);
      Assert.Equal(saved.RegexString, loaded.RegexString);
      Assert.Equal(" ", loaded.SeparatorString);
      // Line breaks are compared as \n, since the saved \r\n may come back as \n alone.
      Assert.Equal("INSERT %0%;\n\t%1% = '%0%'", loaded.TemplateString.Replace("\r\n", "\n"));
    }

    [Fact]
    public void MissingFileOrOtherFileLoadsFalseAndKeepsTheTemplate()
    {
      var template = new Template { TemplateString = "%0%" };
      Assert.False(template.LoadTemplate(path));

      // Well-formed XML with other elements fails on the first missing element, and plain text
      // fails to parse at all.
      File.WriteAllText(path, "<Settings><X>0</X></Settings>");
      Assert.False(template.LoadTemplate(path));
      File.WriteAllText(path, "a,b\tc");
      Assert.False(template.LoadTemplate(path));
      // None of the three failed loads touched TemplateString.
      Assert.Equal("%0%", template.TemplateString);
    }
  }
}
