using System;
using System.Xml.Linq;

namespace WTFormatConverter
{
  public enum EConvertType
  {
    Separator,
    Regex
  }

  public enum ESeparatorType
  {
    Tab,
    Comma,
    Etc
  }

  /// <summary>
  /// A template as a .tpml file keeps it: plain XML with one element for each value.
  /// </summary>
  public class Template
  {
    public EConvertType ConvertType { get; set; }

    public ESeparatorType SeparatorType { get; set; }

    public string RegexString { get; set; } = string.Empty;

    public string SeparatorString { get; set; } = string.Empty;

    public string TemplateString { get; set; } = string.Empty;

    public void SaveTamplate(string path)
    {
      new XElement("Template",
                   new XElement("ConvertType", ConvertType),
                   new XElement("SeparatorType", SeparatorType),
                   new XElement("RegexString", RegexString),
                   new XElement("SeparatorString", SeparatorString),
                   new XElement("TemplateString", TemplateString)).Save(path);
    }

    public bool LoadTemplate(string path)
    {
      try
      {
        // White space is kept, so that a separator such as " " comes back as it was saved.
        XElement root = XElement.Load(path, LoadOptions.PreserveWhitespace);
        // Every value is read before any is set, so a file that lacks one, or is no template at
        // all, throws here and leaves the template as it was.
        EConvertType convertType = (EConvertType)Enum.Parse(typeof(EConvertType), root.Element("ConvertType").Value);
        ESeparatorType separatorType = (ESeparatorType)Enum.Parse(typeof(ESeparatorType), root.Element("SeparatorType").Value);
        string regexString = root.Element("RegexString").Value;
        string separatorString = root.Element("SeparatorString").Value;
        TemplateString = root.Element("TemplateString").Value;
        ConvertType = convertType;
        SeparatorType = separatorType;
        RegexString = regexString;
        SeparatorString = separatorString;
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }
}
