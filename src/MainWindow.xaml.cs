/*
 * Converts pasted text line by line into templated output and copies the result to the clipboard.
 * Each non-empty input line is split into fields, either by a tab, comma or custom separator or by
 * the capture groups of a regular expression. The fields are then substituted into every line of
 * the template text as %0%, %1% and so on. The conversion settings and the template text are
 * stored in .tpml files through the Template object. applicationState records whether the template
 * has a file and whether it has unsaved edits, and it drives the Save and Close menu items, the
 * title label and the save prompts. Window geometry is restored from Settings on load, adjusted
 * for display scaling, and written back on closing; a custom maximize fills the monitor's work
 * area and keeps the earlier geometry in windowRect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WTFormatConverter
{
  public partial class MainWindow : Window
  {
    public static readonly RoutedCommand ShortcutOpenCommand = new RoutedCommand();

    public static readonly RoutedCommand ShortcutSaveCommand = new RoutedCommand();

    /// <summary>
    /// Created in Window_Loaded, not in the constructor, so it is null until the window has loaded.
    /// It supplies the language, the saved geometry, the recent folder and the recent template.
    /// </summary>
    public Settings setting;

    /// <summary>
    /// Holds the template settings in memory. They are copied from the controls just before each
    /// save and copied back into the controls after each load.
    /// </summary>
    public Template template;

    /// <summary>
    /// Tracks the custom maximize, which resizes the window to the work area while the WPF
    /// WindowState stays Normal. Window_Closing checks it to decide whether to persist windowRect
    /// or the current geometry.
    /// </summary>
    public ECustomWindowState customWindowState;

    /// <summary>
    /// Change this only through updateApplicationState, so that the menu items and the title label
    /// stay in step with it.
    /// </summary>
    public EApplicationState applicationState;

    /// <summary>
    /// Set by ContextMenu_Opened to the TextBox over which the shared context menu was opened.
    /// </summary>
    private System.Windows.Controls.TextBox currentTextBox;

    private System.Windows.Controls.ContextMenu contextMenu;

    /// <summary>
    /// Once loading has finished this is never empty. It holds either the opened or saved file, or
    /// a default "new template" path that does not exist on disk. For that default path,
    /// FileSaveCommand falls back to Save As.
    /// </summary>
    private string templateFilePath;

    /// <summary>
    /// Refreshed from textBoxTemplate on every Convert click and read by both converters for each
    /// input line.
    /// </summary>
    private string[] templateTexts;

    /// <summary>
    /// Rebuilt from textBoxRegex on every conversion in regex mode.
    /// </summary>
    private Regex regex;

    /// <summary>
    /// Geometry stored in device pixels by StoreCurrentWindowGeometory before a custom maximize and
    /// used again to restore it.
    /// </summary>
    private Rect windowRect;

    /// <summary>
    /// Win32 flag for MonitorFromWindow: if the window touches no monitor, the nearest monitor is
    /// returned.
    /// </summary>
    static public int MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// GetSystemMetrics indices for the origin and size of the virtual screen, which spans all
    /// monitors. The origin can be negative when a monitor sits left of or above the primary one.
    /// </summary>
    static public int SM_XVIRTUALSCREEN = 76;
    static public int SM_YVIRTUALSCREEN = 77;
    static public int SM_CXVIRTUALSCREEN = 78;
    static public int SM_CYVIRTUALSCREEN = 79;

    /// <summary>
    /// info.cbSize must be set before the call; the MONITORINFOEX field initializer does this.
    /// </summary>
    [DllImport("User32.dll", CharSet = CharSet.Auto)]
    public static extern bool GetMonitorInfo(IntPtr hwnd, [In, Out] MONITORINFOEX info);

    [DllImport("User32.dll", ExactSpelling = true)]
    public static extern IntPtr MonitorFromPoint(POINTSTRUCT pt, int flags);

    /// <summary>
    /// Returns a monitor handle for GetMonitorInfo, using MONITOR_DEFAULTTONEAREST here.
    /// </summary>
    [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, Int32 flags);

    [DllImport("User32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
    public static extern int GetSystemMetrics(int index);

    [DllImport("User32.dll", CharSet = CharSet.Auto)]
    public static extern bool SystemParametersInfo(int action, int param, IntPtr vparam, int init);

    [DllImport("User32.dll", CharSet = CharSet.Auto)]
    private static extern bool EnumDisplayDevices(string device, uint num, ref DISPLAY_DEVICE displayDevice, uint flags);

    /// <summary>
    /// Declared as a class so that the [In, Out] parameter marshals the fields Windows fills back
    /// into this object. The field order must match the Win32 layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
    public class MONITORINFOEX
    {
      /// <summary>
      /// Set to the marshaled size so Windows treats the buffer as the extended structure that
      /// includes szDevice.
      /// </summary>
      public int cbSize = Marshal.SizeOf(typeof(MONITORINFOEX));
      public RECT rcMonitor = new RECT();
      /// <summary>
      /// The monitor's area without the taskbar and docked bars; MaximizeWindowGeometory sizes the
      /// window to it.
      /// </summary>
      public RECT rcWork = new RECT();
      public int dwFlags = 0;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
      public char[] szDevice = new char[32];
    }

    public struct POINTSTRUCT
    {
      public POINTSTRUCT(int x, int y)
      {
        this.x = x;
        this.y = y;
      }
      public int x;
      public int y;
    }

    /// <summary>
    /// Win32 display-device record; cb has to hold the structure's size before it is passed to
    /// EnumDisplayDevices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DISPLAY_DEVICE
    {
      [MarshalAs(UnmanagedType.U4)]
      public int cb;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string DeviceName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string DeviceString;
      [MarshalAs(UnmanagedType.U4)]
      public DisplayDeviceStateFlags StateFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string DeviceID;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string DeviceKey;
    }

    /// <summary>
    /// DisplayDeviceStateFlags list.
    /// </summary>
    [Flags()]
    public enum DisplayDeviceStateFlags : int
    {
      /// <summary>The device is part of the desktop.</summary>
      AttachedToDesktop = 0x1,
      MultiDriver = 0x2,
      /// <summary>The primary desktop is on the device.</summary>
      PrimaryDevice = 0x4,
      /// <summary>Represents a pseudo device used to mirror application drawing for remoting or other purposes.</summary>
      MirroringDriver = 0x8,
      /// <summary>The device is VGA compatible.</summary>
      VGACompatible = 0x10,
      /// <summary>The device is removable; it cannot be the primary display.</summary>
      Removable = 0x20,
      /// <summary>The device has more display modes than its output devices support.</summary>
      ModesPruned = 0x8000000,
      Remote = 0x4000000,
      Disconnect = 0x2000000
    }

    /// <summary>
    /// Pixel edges, so the width is right - left and the height is bottom - top.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
      public int left;
      public int top;
      public int right;
      public int bottom;
    }

    /// <summary>
    /// Sends the open shortcut down the same path as File &gt; Open.
    /// </summary>
    private void ExecutedOpenCommand(object sender, ExecutedRoutedEventArgs e)
    {
      FileOpenCommand();
    }

    /// <summary>
    /// Sends the save shortcut down the same path as File &gt; Save. The bool result is ignored
    /// here.
    /// </summary>
    private void ExecutedSaveCommand(object sender, ExecutedRoutedEventArgs e)
    {
      FileSaveCommand();
    }

    /// <summary>
    /// The state is assigned directly rather than through updateApplicationState, because that call
    /// reaches UpdateTitleLabel, which writes to setting, and setting does not exist until
    /// Window_Loaded.
    /// </summary>
    public MainWindow()
    {
      InitializeComponent();

      WindowState = WindowState.Normal;
      customWindowState = ECustomWindowState.Normal;
      applicationState = EApplicationState.TemplateNotExists_NoEdit;
      template = new Template();

      currentTextBox = null; // for context menu.

      templateFilePath = string.Empty;

      // Seeds windowRect with the initial geometry, so a restore has values even if nothing has
      // been stored yet.
      windowRect = new Rect(Left, Top, Width, Height);
    }

    private void ButtonConvert_Click(object sender, RoutedEventArgs e)
    {
      // CRLF is turned into LF before splitting on LF or CR, so "a\r\nb\rc" gives ["a","b","c"]
      // without empty entries between the pairs.
      string[] lines = textBoxInput.Text.Replace("\r\n", "\n").Split('\n', '\r');
      if (null == lines || string.Empty == textBoxInput.Text)
      {
        MessageBox.Show(Properties.Resources.InputTextIsEmpty);
        return;
      }

      // A trailing newline in the template leaves a final empty line, which adds a blank output
      // line for every converted input line.
      templateTexts = textBoxTemplate.Text.Replace("\r\n", "\n").Split('\n', '\r');
      if (null == templateTexts || string.Empty == textBoxTemplate.Text)
      {
        MessageBox.Show(Properties.Resources.TemplateTextIsEmpty);
        return;
      }

      // Cleared first because both converters only append. If the regex check below fails, the
      // output therefore stays empty.
      textBoxOutput.Clear();
      if ((bool)radioButtonCTSeparator.IsChecked)
      {
        ConvertBySeparater(ref lines);
      }
      else
      {
        if (string.Empty == textBoxRegex.Text)
        {
          MessageBox.Show(Properties.Resources.RegexTextIsEmpty);
          return;
        }
        try
        {
          // An invalid pattern makes the constructor throw. The exception is reported, and
          // conversion stops before any output is written.
          regex = new Regex(textBoxRegex.Text);
        }
        catch (Exception)
        {
          MessageBox.Show(Properties.Resources.RegexTextIsInvalid);
          return;
        }
        ConvertByRegex(ref lines);
      }

      try
      {
        // The true argument keeps the text on the clipboard after the application exits. If the
        // clipboard cannot be set, the error is shown, but the output stays in its box.
        Clipboard.SetDataObject(textBoxOutput.Text, true);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.ToString());
      }
    }

    /// <summary>
    /// Tab is used when neither Comma nor Etc is checked. If Etc is checked with an empty
    /// textBoxEtc, separaters stays null, and String.Split then splits on white space.
    /// </summary>
    private void ConvertBySeparater(ref string[] lines)
    {
      string[] separaters = null;
      if ((bool)radioButtonSTComma.IsChecked)
      {
        separaters = new string[] { "," };
      }
      else if ((bool)radioButtonSTEtc.IsChecked)
      {
        if (string.Empty != textBoxEtc.Text)
        {
          separaters = new string[] { textBoxEtc.Text };
        }
      }
      else
      {
        separaters = new string[] { "\t" };
      }

      // Each non-empty line yields a full copy of the template; for example, "a,b" with the
      // template "%0%-%1%" gives "a-b". A line that contains only spaces is not empty, so it is
      // converted.
      for (int lineNumber = 0; lineNumber < lines.Length; lineNumber++)
      {
        if (string.Empty == lines[lineNumber])
        {
          continue;
        }

        // StringSplitOptions.None keeps empty fields, so "a,,c" gives ["a","","c"] and each field
        // keeps its column number.
        string[] converted = lines[lineNumber].Split(separaters, StringSplitOptions.None);
        string[] replaced = ConvertText(templateTexts, converted);

        if (null != converted && null != replaced)
        {
          for (int convertLine = 0; convertLine < replaced.Length; convertLine++)
          {
            textBoxOutput.AppendText(replaced[convertLine] + Environment.NewLine);
          }
        }
      }
    }

    /// <summary>
    /// Only the first match on each line is used. Lines that do not match, and patterns without
    /// capture groups, produce no output.
    /// </summary>
    private void ConvertByRegex(ref string[] lines)
    {
      Match m = null;
      for (int lineNumber = 0; lineNumber < lines.Length; lineNumber++)
      {
        if (string.Empty == lines[lineNumber])
        {
          continue;
        }

        m = regex.Match(lines[lineNumber]);
        if (m.Success && 1 < m.Groups.Count)
        {
          // Group 0, the whole match, is dropped, so capture group 1 becomes %0%. For example,
          // "(\w+)=(\d+)" on "x=5" gives ["x","5"].
          string[] result = new string[m.Groups.Count - 1];
          for (int group = 0; group < result.Length; group++)
          {
            // A group that did not take part in the match yields an empty string.
            result[group] = m.Groups[group + 1].ToString();
          }

          string[] replaced = ConvertText(templateTexts, result);
          if (null != result && null != replaced)
          {
            for (int convertLine = 0; convertLine < replaced.Length; convertLine++)
            {
              textBoxOutput.AppendText(replaced[convertLine] + Environment.NewLine);
            }
          }
        }
      }
    }

    /// <summary>
    /// Works on a copy, so the shared templateTexts stays unchanged between input lines.
    /// Placeholders with no matching field, such as %2% when there are two fields, stay as literal
    /// text.
    /// </summary>
    private string[] ConvertText(string[] templateTexts, string[] replaceArray)
    {
      if (null == templateTexts)
      {
        return null;
      }

      string[] result = new string[templateTexts.Length];
      Array.Copy(templateTexts, result, templateTexts.Length);

      string temp = string.Empty;
      for (int templateLine = 0; templateLine < result.Length; templateLine++)
      {
        temp = result[templateLine];
        for (int group = 0; group < replaceArray.Length; group++)
        {
          // Replacements run in order, so text inserted for %0% is still scanned for later
          // placeholders. For example, the values ["%1%","x"] turn "%0%/%1%" into "%1%/%1%" and
          // then into "x/x". "%1%" is not found inside "%10%", because the closing % is part of
          // the search.
          temp = temp.Replace(string.Format("%{0}%", group), replaceArray[group]);
        }
        result[templateLine] = temp;
      }

      return result;
    }

    /// <summary>
    /// One menu object serves both text boxes, so PlacementTarget is what tells them apart.
    /// </summary>
    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
      System.Windows.Controls.ContextMenu menu = (System.Windows.Controls.ContextMenu)e.Source;
      if (menu.PlacementTarget is System.Windows.Controls.TextBox)
      {
        currentTextBox = (System.Windows.Controls.TextBox)menu.PlacementTarget;
      }
    }

    /// <summary>
    /// Settings are created here, because the window needs its HWND and presentation source before
    /// the scale factor can be read.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      setting = new Settings(this);
      if (setting.LoadSettings())
      {
        CultureResources.ChangeCulture(CultureResources.Cultures[(int)setting.Language]);

        int x1 = GetSystemMetrics(SM_XVIRTUALSCREEN);
        int y1 = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int x2 = x1 + GetSystemMetrics(SM_CXVIRTUALSCREEN);
        int y2 = y1 + GetSystemMetrics(SM_CYVIRTUALSCREEN);
        // An axis is reset to 0 only if the saved window lies completely outside the virtual
        // screen on that axis. For example, with an x range of -1920..1920, a saved X of 3000
        // becomes 0, while a window that partly overlaps keeps its position.
        if (((setting.X + setting.Width) < x1) || (x2 < setting.X))
        {
          setting.X = 0;
        }
        if (((setting.Y + setting.Height) < y1) || (y2 < setting.Y))
        {
          setting.Y = 0;
        }
        // TransformFromDevice.M11 converts device pixels to WPF units. At 150% scaling it is about
        // 0.667, so a stored width of 1500 becomes 1000.
        double scaleFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.M11;
        Left = setting.X * scaleFactor;
        Top = setting.Y * scaleFactor;
        Width = setting.Width * scaleFactor;
        Height = setting.Height * scaleFactor;

        // A missing folder is cleared so that dialogs and the default template path do not point
        // to it.
        if (!Directory.Exists(setting.RecentFolder))
        {
          setting.RecentFolder = string.Empty;
        }

        // The checks short-circuit, so LoadTemplate runs only for a non-empty path to a file that
        // exists.
        if (string.Empty != setting.RecentTemplate &&
            File.Exists(setting.RecentTemplate) &&
            template.LoadTemplate(setting.RecentTemplate))
        {
          templateFilePath = setting.RecentTemplate;
          UpdateUiFromTemplate();
          // Set after UpdateUiFromTemplate, because filling textBoxTemplate raises TextChanged,
          // which moves the state to Editing.
          updateApplicationState(EApplicationState.TemplateExists_NoEdit);
        }
      }
      // Reached when settings failed to load, no recent template was saved, or that template could
      // not be opened. The default file is not created.
      if (string.Empty == templateFilePath)
      {
        templateFilePath =
            (string.Empty == setting.RecentFolder) ?
            Environment.CurrentDirectory + @"\" + Properties.Resources.NewTemplate + ".tpml" :
            setting.RecentFolder + @"\" + Properties.Resources.NewTemplate + ".tpml";
        updateApplicationState(EApplicationState.TemplateNotExists_NoEdit);
      }

      // Built here so that the headers are read from resources after the culture change above.
      InitContextMenu();
    }

    /// <summary>
    /// The items use ApplicationCommands, so the TextBox they target carries them out.
    /// InputGestureText only shows the shortcut and does not register it.
    /// </summary>
    private void InitContextMenu()
    {
      contextMenu = new System.Windows.Controls.ContextMenu();
      contextMenu.Background = new SolidColorBrush(Colors.Black);
      contextMenu.BorderBrush = new SolidColorBrush(Colors.Black);
      contextMenu.Opened += ContextMenu_Opened;

      System.Windows.Controls.MenuItem undo = new System.Windows.Controls.MenuItem();
      undo.Command = ApplicationCommands.Undo;
      undo.Header = Properties.Resources.Undo;
      undo.InputGestureText = "Ctrl+Z";

      System.Windows.Controls.Separator sp1 = new System.Windows.Controls.Separator();
      sp1.Margin = new Thickness(-10, 0, 0, 0);
      sp1.Background = new SolidColorBrush(Colors.Black);

      System.Windows.Controls.MenuItem cut = new System.Windows.Controls.MenuItem();
      cut.Command = ApplicationCommands.Cut;
      cut.Header = Properties.Resources.Cut;
      cut.InputGestureText = "Ctrl+X";

      System.Windows.Controls.MenuItem copy = new System.Windows.Controls.MenuItem();
      copy.Command = ApplicationCommands.Copy;
      copy.Header = Properties.Resources.Copy;
      copy.InputGestureText = "Ctrl+C";

      System.Windows.Controls.MenuItem paste = new System.Windows.Controls.MenuItem();
      paste.Command = ApplicationCommands.Paste;
      paste.Header = Properties.Resources.Paste;
      paste.InputGestureText = "Ctrl+V";

      System.Windows.Controls.Separator sp2 = new System.Windows.Controls.Separator();
      sp2.Margin = new Thickness(-10, 0, 0, 0);
      sp2.Background = new SolidColorBrush(Colors.Black);

      System.Windows.Controls.MenuItem selectAll = new System.Windows.Controls.MenuItem();
      selectAll.Command = ApplicationCommands.SelectAll;
      selectAll.Header = Properties.Resources.SelectAll;
      selectAll.InputGestureText = "Ctrl+A";

      this.contextMenu.Items.Add(undo);
      this.contextMenu.Items.Add(sp1);
      this.contextMenu.Items.Add(cut);
      this.contextMenu.Items.Add(copy);
      this.contextMenu.Items.Add(paste);
      this.contextMenu.Items.Add(sp2);
      this.contextMenu.Items.Add(selectAll);

      textBoxInput.ContextMenu = contextMenu;
      textBoxOutput.ContextMenu = contextMenu;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // DragMove throws if the left button is not down when it runs; the exception is swallowed so
      // that such a click does nothing.
      base.OnMouseLeftButtonDown(e);
      // Begin dragging the window
      try
      {
        DragMove();
      }
      catch
      {
      }
    }

    private void BtnCloseAll_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Returns true when the caller should abort. The left button means Save As, and the action is
    /// aborted if that dialog is dismissed. The middle button discards changes. The right button,
    /// or closing the dialog without a button, cancels.
    /// </summary>
    private bool ShowSaveConfirmDialog()
    {
      bool isCancel = false;
      // Opened at the main window's top-left corner. The Left choice always goes through Save As,
      // even when the template already has a file.
      State3Dialog dlg = new State3Dialog();
      dlg.Left = Left;
      dlg.Top = Top;
      dlg.SetCaption(Properties.Resources.AppName);
      dlg.SetMessage(Properties.Resources.ConfirmSaveChanges);
      if (dlg.ShowDialog().Value)
      {
        switch (dlg.StateIndex)
        {
          case State3Dialog.EStateIndex.Left:
            isCancel = !FileSaveAsCommand();
            break;
          case State3Dialog.EStateIndex.Middle:
            break;
          case State3Dialog.EStateIndex.Right:
            isCancel = true;
            break;
        }
      }
      else
      {
        isCancel = true;
      }
      return isCancel;
    }

    private void MenuItemFile_CloseAll_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Unsaved edits in either file state prompt the user. The settings below are saved even when
    /// the prompt cancels the close.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      e.Cancel = false;
      switch (applicationState)
      {
        case EApplicationState.TemplateNotExists_Editing:
        case EApplicationState.TemplateExists_Editing:
          if (ShowSaveConfirmDialog())
            e.Cancel = true;
          break;
      }

      // Geometry is converted back to device pixels by dividing by M11; at 150% scaling, 1000
      // units become 1500. While custom-maximized, the geometry from before maximizing is saved
      // instead, so the next launch opens at that size.
      double scaleFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.M11;
      setting.X = (ECustomWindowState.Maximized == customWindowState) ? (int)windowRect.Left : (int)(Left * (1 / scaleFactor));
      setting.Y = (ECustomWindowState.Maximized == customWindowState) ? (int)windowRect.Top : (int)(Top * (1 / scaleFactor));
      setting.Width = (ECustomWindowState.Maximized == customWindowState) ? (int)windowRect.Width : (int)(Width * (1 / scaleFactor));
      setting.Height = (ECustomWindowState.Maximized == customWindowState) ? (int)windowRect.Height : (int)(Height * (1 / scaleFactor));
      // Only a template that has a file is remembered. An unsaved new template clears the entry.
      switch (applicationState)
      {
        case EApplicationState.TemplateExists_NoEdit:
        case EApplicationState.TemplateExists_Editing:
          setting.RecentTemplate = templateFilePath;
          break;
        default:
          setting.RecentTemplate = string.Empty;
          break;
      }
      setting.SaveSettings();
    }

    private void Window_Closed(object sender, EventArgs e)
    {
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
      MinimizeWindow();
    }

    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
      MaximizeWindow();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    /// <summary>
    /// Only TemplateExists_Editing prompts. updateApplicationState enables this menu item only
    /// while a template file exists.
    /// </summary>
    private void MenuItemFile_Close_Click(object sender, RoutedEventArgs e)
    {
      bool isCancel = false;
      switch (applicationState)
      {
        case EApplicationState.TemplateExists_Editing:
          isCancel = ShowSaveConfirmDialog();
          break;
      }
      if (!isCancel)
      {
        // The state is set after the reset, because clearing textBoxTemplate raises TextChanged
        // and would otherwise leave the state as Editing.
        UpdateUiToDefault();
        updateApplicationState(EApplicationState.TemplateNotExists_NoEdit);
      }
    }

    private void MenuItemFile_SaveAs_Click(object sender, RoutedEventArgs e)
    {
      FileSaveAsCommand();
    }

    /// <summary>
    /// Returns false if the dialog is dismissed or the write fails. ShowSaveConfirmDialog relies on
    /// this to abort.
    /// </summary>
    private bool FileSaveAsCommand()
    {
      Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();

      if (Directory.Exists(setting.RecentFolder))
      {
        dialog.InitialDirectory = setting.RecentFolder;
      }
      dialog.DefaultExt = ".tpml"; // Required file extension
      dialog.Filter = string.Format("{0} (.tpml)|*.tpml", Properties.Resources.TemplateFile); // Optional file extensions
      if (!dialog.ShowDialog().Value)
      {
        return false;
      }

      // The controls are copied into template before writing. Any separator choice other than Tab
      // or Comma is stored as Etc.
      if ((bool)radioButtonCTSeparator.IsChecked)
      {
        template.ConvertType = EConvertType.Separator;
      }
      else
      {
        template.ConvertType = EConvertType.Regex;
      }
      if ((bool)radioButtonSTTab.IsChecked)
      {
        template.SeparatorType = ESeparatorType.Tab;
      }
      else if ((bool)radioButtonSTComma.IsChecked)
      {
        template.SeparatorType = ESeparatorType.Comma;
      }
      else
      {
        template.SeparatorType = ESeparatorType.Etc;
      }
      template.RegexString = textBoxRegex.Text;
      template.SeparatorString = textBoxEtc.Text;
      template.TemplateString = textBoxTemplate.Text;

      try
      {
        template.SaveTamplate(dialog.FileName);
      }
      catch (Exception ex)
      {
        MessageBox.Show(Properties.Resources.CannotSave + ":" + ex.Message);
        return false;
      }
      // The path changes only after a successful write, and the state update below then refreshes
      // the title and the recent folder.
      templateFilePath = dialog.FileName;

      updateApplicationState(EApplicationState.TemplateExists_NoEdit);

      return true;
    }

    private void MenuItemFile_Save_Click(object sender, RoutedEventArgs e)
    {
      FileSaveCommand();
    }

    /// <summary>
    /// A default new-template path, or a file deleted since it was opened, does not exist, so the
    /// save falls back to Save As.
    /// </summary>
    private bool FileSaveCommand()
    {
      if (templateFilePath == string.Empty)
      {
        return FileSaveAsCommand();
      }

      FileInfo fi = new FileInfo(templateFilePath);
      if (!fi.Exists)
      {
        return FileSaveAsCommand();
      }

      try
      {
        template.ConvertType = (bool)radioButtonCTSeparator.IsChecked ? EConvertType.Separator : EConvertType.Regex;
        template.SeparatorType = (bool)radioButtonSTTab.IsChecked ? ESeparatorType.Tab :
                                 ((bool)radioButtonSTComma.IsChecked ? ESeparatorType.Comma : ESeparatorType.Etc);
        template.RegexString = textBoxRegex.Text;
        template.SeparatorString = textBoxEtc.Text;
        template.TemplateString = textBoxTemplate.Text;
        template.SaveTamplate(templateFilePath);
      }
      catch (Exception ex)
      {
        MessageBox.Show(Properties.Resources.CannotSave + ":" + ex.Message);
        return false;
      }

      updateApplicationState(EApplicationState.TemplateExists_NoEdit);

      return true;
    }

    private void MenuItemFile_Open_Click(object sender, RoutedEventArgs e)
    {
      FileOpenCommand();
    }

    private void FileOpenCommand()
    {
      // Opening replaces the template text, so unsaved edits are offered for saving first, as on
      // close.
      switch (applicationState)
      {
        case EApplicationState.TemplateNotExists_Editing:
        case EApplicationState.TemplateExists_Editing:
          if (ShowSaveConfirmDialog())
          {
            return;
          }
          break;
      }

      Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

      if (Directory.Exists(setting.RecentFolder))
      {
        dialog.InitialDirectory = setting.RecentFolder;
      }
      dialog.DefaultExt = ".tpml"; // Required file extension
      dialog.Filter = string.Format("{0} (.tpml)|*.tpml", Properties.Resources.TemplateFile); // Optional file extensions
      if (!dialog.ShowDialog().Value)
      {
        return;
      }

      // If loading fails, the method returns without changing the path, the state or the controls.
      if (!template.LoadTemplate(dialog.FileName))
      {
        return;
      }
      templateFilePath = dialog.FileName;

      switch (template.ConvertType)
      {
        case EConvertType.Separator:
          radioButtonCTSeparator.IsChecked = true;
          break;
        case EConvertType.Regex:
          radioButtonCTRegex.IsChecked = true;
          break;
      }
      switch (template.SeparatorType)
      {
        case ESeparatorType.Tab:
          radioButtonSTTab.IsChecked = true;
          break;
        case ESeparatorType.Comma:
          radioButtonSTComma.IsChecked = true;
          break;
        case ESeparatorType.Etc:
          radioButtonSTEtc.IsChecked = true;
          break;
      }
      textBoxEtc.Text = template.SeparatorString;
      textBoxRegex.Text = template.RegexString;
      textBoxTemplate.Text = template.TemplateString;
      // Input and output are cleared so that results from the previous template are not left
      // alongside the new one.
      textBoxInput.Clear();
      textBoxOutput.Clear();

      // Must come after textBoxTemplate is filled, because that assignment raises TextChanged and
      // marks the template as edited.
      updateApplicationState(EApplicationState.TemplateExists_NoEdit);
    }

    private void LabelTitle_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      MaximizeWindow();
    }

    private void UpdateTitleLabel()
    {
      bool isEditing = false;
      switch (applicationState)
      {
        case EApplicationState.TemplateNotExists_Editing:
        case EApplicationState.TemplateExists_Editing:
          isEditing = true;
          break;
      }

      // Also writes the template's folder to setting.RecentFolder, so later dialogs open there.
      // For example, editing C:\t\a.tpml shows "[*]a.tpml [C:\t]".
      FileInfo fi = new FileInfo(templateFilePath);
      setting.RecentFolder = fi.DirectoryName;

      string prefix = isEditing ? "[*]" : string.Empty;
      string title = string.Format("{0}{1} [{2}]", prefix, fi.Name, fi.DirectoryName);
      labelTitle.Content = title;
    }

    /// <summary>
    /// Any change marks the template as edited, including changes made by code. States that are
    /// already Editing stay as they are, but the title is still refreshed.
    /// </summary>
    private void TextBoxTemplate_TextChanged(object sender, TextChangedEventArgs e)
    {
      EApplicationState appState = applicationState;
      switch (applicationState)
      {
        case EApplicationState.TemplateNotExists_NoEdit:
          appState = EApplicationState.TemplateNotExists_Editing;
          break;
        case EApplicationState.TemplateExists_NoEdit:
          appState = EApplicationState.TemplateExists_Editing;
          break;
      }

      updateApplicationState(appState);
    }

    /// <summary>
    /// Save is enabled only when an existing file has unsaved edits; Close is enabled whenever a
    /// file exists.
    /// </summary>
    private void updateApplicationState(EApplicationState applicationState)
    {
      this.applicationState = applicationState;
      menuItemFile_Save.IsEnabled = EApplicationState.TemplateExists_Editing == this.applicationState;
      menuItemFile_Close.IsEnabled = (EApplicationState.TemplateExists_NoEdit == this.applicationState) ||
                                     (EApplicationState.TemplateExists_Editing == this.applicationState);
      UpdateTitleLabel();
    }

    /// <summary>
    /// Writes the output box's text as it is, using the chosen extension filter.
    /// </summary>
    private void ButtonExport_Click(object sender, RoutedEventArgs e)
    {
      Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
      if (Directory.Exists(setting.RecentFolder))
      {
        dialog.InitialDirectory = setting.RecentFolder;
      }
      dialog.Title = Properties.Resources.OutputToFile;
      dialog.OverwritePrompt = true;
      dialog.CheckPathExists = true;
      dialog.DefaultExt = ".txt";
      dialog.Filter = string.Format("{0} (.txt)|*.txt|{1} (*.csv)|*.csv|{2} (*.*)|*.*", Properties.Resources.TextFile, Properties.Resources.CsvFile, Properties.Resources.AnyFiles);
      if (!dialog.ShowDialog().Value)
      {
        return;
      }

      try
      {
        // Encoding.UTF8 writes a byte-order mark, and false replaces any existing file. The using
        // block closes the file even when the write fails.
        using (StreamWriter sw = new StreamWriter(dialog.FileName, false, System.Text.Encoding.UTF8))
        {
          sw.Write(textBoxOutput.Text);
          sw.Flush();
          sw.Close();
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(Properties.Resources.CannotSave + ":" + ex.Message);
      }
    }

    private void MinimizeWindow()
    {
      WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// A window that WPF itself maximized is restored to windowRect rather than maximized again by
    /// the custom method.
    /// </summary>
    private void MaximizeWindow()
    {
      switch (WindowState)
      {
        case WindowState.Normal:
          {
            switch (customWindowState)
            {
              case ECustomWindowState.Normal:
                MaximizeWindowGeometory();
                break;
              case ECustomWindowState.Maximized:
                NormalizeWindowGeometory();
                break;
            }
            break;
          }
        case WindowState.Maximized:
          {
            NormalizeWindowGeometory();
            break;
          }
      }
    }

    /// <summary>
    /// Stores the current geometry first, so NormalizeWindowGeometory can return to it. For
    /// example, a work area 2560 pixels wide at 125% scaling (M11 = 0.8) gives a Width of 2048.
    /// </summary>
    private void MaximizeWindowGeometory()
    {
      StoreCurrentWindowGeometory();

      MONITORINFOEX monitor = new MONITORINFOEX();
      GetMonitorInfo(MonitorFromWindow(Process.GetCurrentProcess().MainWindowHandle, MONITOR_DEFAULTTONEAREST), monitor);

      double scaleFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.M11;
      Left = monitor.rcWork.left * scaleFactor;
      Top = monitor.rcWork.top * scaleFactor;
      Width = (monitor.rcWork.right - monitor.rcWork.left) * scaleFactor;
      Height = (monitor.rcWork.bottom - monitor.rcWork.top) * scaleFactor;
      WindowState = WindowState.Normal;

      // Resizing is turned off while the window fills the work area, and the button images switch
      // to the restore look.
      ResizeMode = ResizeMode.NoResize;

      customWindowState = ECustomWindowState.Maximized;
      ButtonImageBehavior.SetDefaultImage(btnMaximize, "Images/window_white_64.png");
      ButtonImageBehavior.SetHoverImage(btnMaximize, "Images/window_black_64.png");
      ButtonImageBehavior.SetPressedImage(btnMaximize, "Images/window_black_64.png");
    }

    private void NormalizeWindowGeometory()
    {
      RestoreCurrentWindowGeometory();
      WindowState = WindowState.Normal;

      ResizeMode = ResizeMode.CanResize;

      customWindowState = ECustomWindowState.Normal;

      ButtonImageBehavior.SetDefaultImage(btnMaximize, "Images/maximize_white_64.png");
      ButtonImageBehavior.SetHoverImage(btnMaximize, "Images/maximize_black_64.png");
      ButtonImageBehavior.SetPressedImage(btnMaximize, "Images/maximize_black_64.png");
    }

    /// <summary>
    /// Converts WPF units to device pixels; at M11 = 0.8, a Left of 100 is stored as 125.
    /// </summary>
    private void StoreCurrentWindowGeometory()
    {
      double scaleFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.M11;
      windowRect.X = Left * (1 / scaleFactor);
      windowRect.Y = Top * (1 / scaleFactor);
      windowRect.Width = Width * (1 / scaleFactor);
      windowRect.Height = Height * (1 / scaleFactor);
    }

    /// <summary>
    /// The inverse of StoreCurrentWindowGeometory, turning device pixels back into WPF units.
    /// </summary>
    private void RestoreCurrentWindowGeometory()
    {
      double scaleFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.M11;
      Left = windowRect.Left * scaleFactor;
      Top = windowRect.Top * scaleFactor;
      Width = windowRect.Width * scaleFactor;
      Height = windowRect.Height * scaleFactor;
    }

    /// <summary>
    /// Uses the same control mapping as FileOpenCommand. Callers set the state afterwards, because
    /// assigning textBoxTemplate marks the template as edited.
    /// </summary>
    private void UpdateUiFromTemplate()
    {
      switch (template.ConvertType)
      {
        case EConvertType.Separator:
          radioButtonCTSeparator.IsChecked = true;
          break;
        case EConvertType.Regex:
          radioButtonCTRegex.IsChecked = true;
          break;
      }
      switch (template.SeparatorType)
      {
        case ESeparatorType.Tab:
          radioButtonSTTab.IsChecked = true;
          break;
        case ESeparatorType.Comma:
          radioButtonSTComma.IsChecked = true;
          break;
        case ESeparatorType.Etc:
          radioButtonSTEtc.IsChecked = true;
          break;
      }
      textBoxEtc.Text = template.SeparatorString;
      textBoxRegex.Text = template.RegexString;
      textBoxTemplate.Text = template.TemplateString;
    }

    /// <summary>
    /// Resets to separator mode with tab as the separator, and points templateFilePath at an
    /// unsaved default name in the recent folder or, if there is none, in the current directory.
    /// </summary>
    private void UpdateUiToDefault()
    {
      radioButtonCTSeparator.IsChecked = true;
      radioButtonSTTab.IsChecked = true;
      textBoxEtc.Text = string.Empty;
      textBoxRegex.Text = string.Empty;
      textBoxTemplate.Text = string.Empty;
      templateFilePath =
          (string.Empty == setting.RecentFolder) ?
          Environment.CurrentDirectory + @"\" + Properties.Resources.NewTemplate + ".tpml" :
          setting.RecentFolder + @"\" + Properties.Resources.NewTemplate + ".tpml";
    }
  }
}
