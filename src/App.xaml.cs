using System.Windows;

namespace WTFormatConverter
{
  public partial class App : Application
  {
  }
}
