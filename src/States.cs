namespace WTFormatConverter
{
  /// <summary>
  /// Maximized is the custom maximize that fills the monitor's work area while WindowState stays
  /// Normal.
  /// </summary>
  public enum ECustomWindowState
  {
    Normal,
    Maximized
  }

  /// <summary>
  /// Whether the template has a file, and whether its text has changed since it was opened or
  /// saved.
  /// </summary>
  public enum EApplicationState
  {
    TemplateNotExists_NoEdit,
    TemplateNotExists_Editing,
    TemplateExists_NoEdit,
    TemplateExists_Editing
  }
}
