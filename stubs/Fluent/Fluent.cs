// Stand-in for the Fluent ribbon controls library, which no registry here serves: the types and
// members RenroNor's main window uses, built on plain WPF controls and written from its callers.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fluent
{
    /// <summary>Window that holds a ribbon.</summary>
    public class RibbonWindow : Window
    {
    }

    /// <summary>The ribbon: one tab per RibbonTabItem.</summary>
    public class Ribbon : TabControl
    {
        /// <summary>This ribbon has no quick access toolbar, so there is nothing to show.</summary>
        public bool IsQuickAccessToolBarVisible { get; set; }
    }

    /// <summary>A tab of the ribbon.</summary>
    public class RibbonTabItem : TabItem
    {
    }

    /// <summary>A captioned group of controls in a ribbon tab.</summary>
    public class RibbonGroupBox : GroupBox
    {
    }

    /// <summary>A list of choices, one of them selected.</summary>
    public class Gallery : ListBox
    {
    }

    /// <summary>Button with a caption and an icon given as an image path or an image.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(Button), new PropertyMetadata(null, OnLookChanged));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(object), typeof(Button), new PropertyMetadata(null, OnLookChanged));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        private static void OnLookChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Button button = (Button)d;
            StackPanel panel = new StackPanel();
            string path = button.Icon as string;
            if (!string.IsNullOrEmpty(path))
            {
                Uri uri = new Uri(new Uri("pack://application:,,,/"), path);
                panel.Children.Add(new Image { Source = new BitmapImage(uri), Width = 32, Height = 32 });
            }
            panel.Children.Add(new TextBlock { Text = Convert.ToString(button.Header), HorizontalAlignment = HorizontalAlignment.Center });
            button.Content = panel;
        }
    }

    /// <summary>Button that opens a list of items below it.</summary>
    [ContentProperty("Items")]
    public class DropDownButton : ToggleButton
    {
        private readonly StackPanel mPanel = new StackPanel();

        public DropDownButton()
        {
            Popup popup = new Popup
            {
                Child = new Border { Child = mPanel, Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) },
                PlacementTarget = this,
                StaysOpen = false,
            };
            popup.SetBinding(Popup.IsOpenProperty, new Binding("IsChecked") { Source = this, Mode = BindingMode.TwoWay });
        }

        public UIElementCollection Items
        {
            get { return mPanel.Children; }
        }

        public bool IsDropDownOpen
        {
            get { return IsChecked == true; }
            set { IsChecked = value; }
        }
    }

    /// <summary>Picks a whole number between Minimum and Maximum.</summary>
    public class Spinner : Slider
    {
        public Spinner()
        {
            SmallChange = 1;
            LargeChange = 10;
            TickFrequency = 1;
            IsSnapToTickEnabled = true;
            AutoToolTipPlacement = AutoToolTipPlacement.TopLeft;
        }
    }
}
