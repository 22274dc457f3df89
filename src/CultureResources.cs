/*
 * Switches the UI language by pointing the resource strings and the calling thread's UI culture at
 * one of Cultures.
 */
using System.Globalization;
using System.Threading;

namespace WTFormatConverter
{
  public static class CultureResources
  {
    /// <summary>
    /// The UI cultures, indexed by (int)ELanguage.
    /// </summary>
    public static readonly CultureInfo[] Cultures = { new CultureInfo("en-US"), new CultureInfo("ja-JP") };

    public static void ChangeCulture(CultureInfo culture)
    {
      Properties.Resources.Culture = culture;
      // Only the calling thread changes; other threads keep their culture.
      Thread.CurrentThread.CurrentUICulture = culture;
    }
  }
}
