using System;
using System.IO;
using System.Xml.Linq;

namespace WTFormatConverter
{
  public enum ELanguage
  {
    English,
    Japanese
  }

  /// <summary>
  /// The window's place and size in device pixels, the last folder and template, and the UI
  /// language, kept as plain XML in WTFormatConverter\Settings.xml under the user's
  /// application-data folder.
  /// </summary>
  public class Settings
  {
    private readonly string filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WTFormatConverter", "Settings.xml");

    public ELanguage Language { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; } = 800;

    public int Height { get; set; } = 600;

    public string RecentFolder { get; set; } = string.Empty;

    public string RecentTemplate { get; set; } = string.Empty;

    public Settings(MainWindow window)
    {
    }

    public bool LoadSettings()
    {
      try
      {
        XElement root = XElement.Load(filePath);
        // Every value is read before any is set, so a broken file leaves the defaults.
        ELanguage language = (ELanguage)Enum.Parse(typeof(ELanguage), root.Element("Language").Value);
        int x = int.Parse(root.Element("X").Value);
        int y = int.Parse(root.Element("Y").Value);
        int width = int.Parse(root.Element("Width").Value);
        int height = int.Parse(root.Element("Height").Value);
        string recentFolder = root.Element("RecentFolder").Value;
        RecentTemplate = root.Element("RecentTemplate").Value;
        Language = language;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        RecentFolder = recentFolder;
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public void SaveSettings()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(filePath));
      new XElement("Settings",
                   new XElement("Language", Language),
                   new XElement("X", X),
                   new XElement("Y", Y),
                   new XElement("Width", Width),
                   new XElement("Height", Height),
                   new XElement("RecentFolder", RecentFolder),
                   new XElement("RecentTemplate", RecentTemplate)).Save(filePath);
    }
  }
}
