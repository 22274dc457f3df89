/*
 * Checks that ChangeCulture switches Properties.Resources.SelectAll between its Japanese and
 * English text, then puts back the UI culture the test began with.
 */
using System.Globalization;
using Xunit;

namespace WTFormatConverter.Tests
{
  public class CultureResourcesTests
  {
    [Fact]
    public void ChangeCultureSwitchesTheResourceLanguage()
    {
      CultureInfo before = CultureInfo.CurrentUICulture;
      try
      {
        CultureResources.ChangeCulture(CultureResources.Cultures[(int)ELanguage.Japanese]);
        Assert.Equal("すべて選択", Properties.Resources.SelectAll);
        CultureResources.ChangeCulture(CultureResources.Cultures[(int)ELanguage.English]);
        Assert.Equal("Select All", Properties.Resources.SelectAll);
      }
      finally
      {
        // Runs even when an assertion fails, so later tests start from the same culture.
        CultureResources.ChangeCulture(before);
      }
    }
  }
}
