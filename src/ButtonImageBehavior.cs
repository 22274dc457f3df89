/*
 * Swaps a button's content image as its state changes. Setting any of the three attached paths
 * hooks the button's IsMouseOver and IsPressed change notifications through two shared descriptors
 * and shows the current image at once. Each later change calls UpdateImage, which picks one path
 * (pressed first, then hover, then default) and replaces Content with a new Image loaded from the
 * application's resources.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace WTFormatConverter
{
  /// <summary>
  /// Attached image paths for a button: it shows DefaultImage, HoverImage while the mouse is over
  /// it and PressedImage while it is pressed. A path names one of the program's own resources,
  /// such as "Images/maximize_white_64.png".
  /// </summary>
  public static class ButtonImageBehavior
  {
    public static readonly DependencyProperty DefaultImageProperty = DependencyProperty.RegisterAttached(
        "DefaultImage", typeof(string), typeof(ButtonImageBehavior), new PropertyMetadata(null, OnImageChanged));

    public static readonly DependencyProperty HoverImageProperty = DependencyProperty.RegisterAttached(
        "HoverImage", typeof(string), typeof(ButtonImageBehavior), new PropertyMetadata(null, OnImageChanged));

    public static readonly DependencyProperty PressedImageProperty = DependencyProperty.RegisterAttached(
        "PressedImage", typeof(string), typeof(ButtonImageBehavior), new PropertyMetadata(null, OnImageChanged));

    /// <summary>
    /// Shared by all buttons; the handler is one static method, so its sender tells which button
    /// changed.
    /// </summary>
    private static readonly DependencyPropertyDescriptor isMouseOverDescriptor =
        DependencyPropertyDescriptor.FromProperty(UIElement.IsMouseOverProperty, typeof(ButtonBase));

    private static readonly DependencyPropertyDescriptor isPressedDescriptor =
        DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(ButtonBase));

    public static string GetDefaultImage(DependencyObject obj)
    {
      return (string)obj.GetValue(DefaultImageProperty);
    }

    public static void SetDefaultImage(DependencyObject obj, string value)
    {
      obj.SetValue(DefaultImageProperty, value);
    }

    public static string GetHoverImage(DependencyObject obj)
    {
      return (string)obj.GetValue(HoverImageProperty);
    }

    public static void SetHoverImage(DependencyObject obj, string value)
    {
      obj.SetValue(HoverImageProperty, value);
    }

    public static string GetPressedImage(DependencyObject obj)
    {
      return (string)obj.GetValue(PressedImageProperty);
    }

    public static void SetPressedImage(DependencyObject obj, string value)
    {
      obj.SetValue(PressedImageProperty, value);
    }

    private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // The paths may only be set on a ButtonBase; on anything else this cast throws.
      ButtonBase button = (ButtonBase)d;
      // Removing first keeps one handler of each, however often the images change.
      isMouseOverDescriptor.RemoveValueChanged(button, OnButtonStateChanged);
      isMouseOverDescriptor.AddValueChanged(button, OnButtonStateChanged);
      isPressedDescriptor.RemoveValueChanged(button, OnButtonStateChanged);
      isPressedDescriptor.AddValueChanged(button, OnButtonStateChanged);
      UpdateImage(button);
    }

    private static void OnButtonStateChanged(object sender, EventArgs e)
    {
      UpdateImage((ButtonBase)sender);
    }

    private static void UpdateImage(ButtonBase button)
    {
      // Pressed wins over hover: a pressed button under the mouse gets PressedImage, and one only
      // hovered gets HoverImage.
      string path = button.IsPressed ? GetPressedImage(button) :
                    (button.IsMouseOver ? GetHoverImage(button) : GetDefaultImage(button));
      // A null path leaves Content as it was, so with no PressedImage set, a press keeps the hover
      // or default image shown.
      if (null != path)
      {
        button.Content = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/" + path)) };
      }
    }
  }
}
