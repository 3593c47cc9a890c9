/*
 * Draws a navigation trail of folder buttons and reports which folder the user clicks. Whenever
 * ItemsSource gets a new list, the static change callback discards all existing children and
 * rebuilds the trail. The first entry becomes a home image, and each later entry becomes a text
 * button prefixed by a separator. Buttons are placed into horizontal rows stacked vertically, and
 * a new row starts once the current one grows too wide. Every button raises FolderTapped with its
 * own folder.
 */
using Lorvevo.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorvevo.Windows.Controls
{
    #region NavigationFolder

    /// <summary>
    /// Stacks row panels vertically, and each row lays its buttons out horizontally.
    /// </summary>
    public class FoldersNavBar : StackPanel
    {
        public event EventHandler<FolderTappedEventArgs> FolderTapped;

        /// <summary>
        /// Any change of value runs ItemsSourcePropertyChanged, which rebuilds every child from
        /// scratch.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(List<NavigationFolder>),
                typeof(FoldersNavBar),
                new FrameworkPropertyMetadata(null,
                new PropertyChangedCallback(ItemsSourcePropertyChanged))
                { BindsTwoWayByDefault = true });

        public List<NavigationFolder> ItemsSource
        {
            get { return (List<NavigationFolder>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public FoldersNavBar()
        {
            Orientation = Orientation.Vertical;
        }

        /// <summary>
        /// Each call starts from an empty control, so a null list leaves the bar blank.
        /// </summary>
        private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                FoldersNavBar control = (FoldersNavBar)d;
                control.Children.Clear();

                if (e.NewValue == null)
                {
                    return;
                }

                List<NavigationFolder> items = (List<NavigationFolder>)e.NewValue;

                // The same horizontal margin is applied to every row, so wrapped rows line up with
                // the first one.
                float marginX = 32;

                System.Windows.Controls.StackPanel rowPanel = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(marginX, 0, marginX, 0),
                    ClipToBounds = true//Cache in parent, si dépassement de l'affiche, on clip le contenu
                };
                control.Children.Add(rowPanel);

                for (int i = 0; i < items.Count; i++)
                {
                    NavigationFolder folder = items[i];
                    // The first entry shows an icon rather than text, so it needs no separator.
                    string separator = i == 0 ? "" : ">  ";
                    FrameworkElement content = null;

                    if (i == 0)
                    {
                        content = new System.Windows.Controls.Image()
                        {
                            Source = new BitmapImage(new Uri("pack://application:,,,/Images/home.png")),
                            Width = 24,
                            Height = 21
                        };
                    }
                    else
                    {
                        content = new TextBlock()
                        {
                            Text = separator + folder.Label,
                            FontSize = 15,
                            FontFamily = Application.Current.Resources["BeVietnamRegular"] as FontFamily,
                            Foreground = (i == items.Count - 1 ? Application.Current.Resources["PrimaryColorBrush"] : Application.Current.Resources["BlackColorBrush"]) as SolidColorBrush,
                            TextWrapping = TextWrapping.Wrap,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        };
                    }
                    Button btn = new Button()
                    {
                        Content = content,
                        Height = 30
                    };
                    // The captured folder is declared inside the loop, so each handler reports its
                    // own entry rather than the last one.
                    btn.Click += (object sender, RoutedEventArgs eClick) =>
                    {
                        // The bar itself is passed as sender, and the null check makes a click
                        // with no subscribers do nothing.
                        control.FolderTapped?.Invoke(control, new FolderTappedEventArgs(folder));
                    };
                    btn.Style = Application.Current.Resources["TextButtonStyle"] as Style;
                    rowPanel.Children.Add(btn);

                    int maxWidth = 782/*ContainerColumnCenter*/;
                    int maxLabelWidth = 705/*ContainerColumnCenter - 120 (vignette & marges)) - 27 pour le path with*/;

                    //Écrêter l'affichage du label isolé.
                    btn.Measure(new Size(1000, 100));
                    // A single over-long label is capped at maxLabelWidth, and its text then trims
                    // with an ellipsis instead of widening the row.
                    if (btn.DesiredSize.Width > maxLabelWidth)
                    {
                        btn.Width = maxLabelWidth;
                    }

                    // The row is measured after the new button is added, so the check covers the
                    // row's full width including that button.
                    rowPanel.Measure(new Size(1000, 100));
                    // If a row measuring 700 gains a 100-wide button, it reaches 800, which is at
                    // least 782, so the button moves to a fresh row. Because labels are capped
                    // below the row limit, a lone button always stays on its row.
                    if (rowPanel.DesiredSize.Width >= maxWidth)
                    {
                        rowPanel.Children.Remove(btn);

                        rowPanel = new StackPanel()
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(marginX, 0, marginX, 0),
                            ClipToBounds = true
                        };
                        control.Children.Add(rowPanel);
                        rowPanel.Children.Add(btn);
                    }
                }

                control.ItemsSource = items;
            }
            catch (Exception e1)
            {
                // Failures are logged and not rethrown, so the rows built before the error stay on
                // screen.
                App.Analytics.LogException("FoldersNavBar.ItemsSourcePropertyChanged", e1);
            }
        }
    }

    /// <summary>
    /// Carries the folder whose button was clicked, and it can only be set when the object is
    /// created.
    /// </summary>
    public class FolderTappedEventArgs : EventArgs
    {
        public NavigationFolder Folder { get; private set; }

        public FolderTappedEventArgs(NavigationFolder folder)
        {
            Folder = folder;
        }
    }
    #endregion
}
