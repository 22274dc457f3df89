using System.Windows;

namespace WTFormatConverter
{
  /// <summary>
  /// A dialog with a message and three buttons. StateIndex tells which button closed it.
  /// </summary>
  public partial class State3Dialog : Window
  {
    public enum EStateIndex
    {
      Left,
      Middle,
      Right
    }

    public EStateIndex StateIndex { get; private set; }

    public State3Dialog()
    {
      InitializeComponent();
    }

    public void SetCaption(string caption)
    {
      Title = caption;
    }

    public void SetMessage(string message)
    {
      textBlockMessage.Text = message;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      StateIndex = (sender == buttonLeft) ? EStateIndex.Left :
                   ((sender == buttonMiddle) ? EStateIndex.Middle : EStateIndex.Right);
      DialogResult = true;
    }
  }
}
