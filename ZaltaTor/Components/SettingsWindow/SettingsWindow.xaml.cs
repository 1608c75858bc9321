/*
 * Builds the settings form at run time from requests raised by its view model. On load, the window
 * takes its DataContext as a SettingsWindowViewModel, subscribes to the add-element event, then
 * calls the view model's OnLoaded, which raises one request per config entry. Each request becomes
 * a bound control appended to ContentStackPanel, so controls appear in the order the requests
 * arrive.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using ZaltaTor.Helpers;

namespace ZaltaTor.Components.SettingsWindow
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// Taken from the DataContext on load and null until then.
        /// </summary>
        private SettingsWindowViewModel m_SettingsViewModel;

        public SettingsWindow()
        {
            this.InitializeComponent();

            this.CloseButton.Click += WindowHelper.HideWindow_Click;
            this.MouseLeftButtonDown += WindowHelper.OnDrag;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private void SettingsWindow_OnLoaded(object p_Sender, RoutedEventArgs p_E)
        {
            // A null DataContext throws here, and a DataContext of another type fails the cast
            // instead.
            m_SettingsViewModel = (SettingsWindowViewModel)this.DataContext
                                  ?? throw new NullReferenceException(
                                      "The data context of the settings window is null.");

            // The handler is attached before OnLoaded runs because OnLoaded raises every request
            // at once, and any request raised before subscription would be lost.
            m_SettingsViewModel.e_AddUiElementRequested += this.ViewModel_AddUiElementRequested;
            m_SettingsViewModel.OnLoaded(this);
        }

        private void ViewModel_AddUiElementRequested(object p_Sender, UiElementEventArgs p_E)
        {
            // A type string other than the three cases below adds no control.
            switch (p_E.Type)
            {
                case ("TextBlock"):
                {
                    TextBlock _textBlock = new()
                    {
                        Name = p_E.Name
                    };
                    // The binding has no Source, so the path resolves against the inherited
                    // DataContext, which is the view model.
                    _textBlock.SetBinding(TextBlock.TextProperty, new Binding(p_E.BindingPath));
                    this.ContentStackPanel.Children.Add(_textBlock);
                    break;
                }

                case ("CheckBox"):
                {
                    CheckBox _checkboxControl = new()
                    {
                        Content = p_E.Name,
                        HorizontalAlignment = HorizontalAlignment.Left,
                    };
                    // IsChecked binds two-way by default, so ticking the box writes back to the
                    // bound Value.
                    _checkboxControl.SetBinding(CheckBox.IsCheckedProperty, new Binding(p_E.BindingPath));
                    this.ContentStackPanel.Children.Add(_checkboxControl);
                    break;
                }

                case ("ComboBox"):
                {
                    StackPanel _horizontalStackPanel = new()
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };

                    ComboBox _comboBox = new()
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                    };

                    TextBlock _textBlock = new()
                    {
                        Text = p_E.Name + ":",
                        Foreground = new SolidColorBrush(Colors.White),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 0),
                        HorizontalAlignment = HorizontalAlignment.Center
                    };

                    // Set bindings and items source.
                    _comboBox.SetBinding(Selector.SelectedItemProperty, new Binding(p_E.BindingPath));
                    // The entry's option strings fill the list, and the bound value shows as
                    // selected only when it equals one of them.
                    _comboBox.ItemsSource = p_E.AdditionalProperties;

                    // The label and the list share one horizontal row, and that row is what joins
                    // the form.
                    _horizontalStackPanel.Children.Add(_textBlock);
                    _horizontalStackPanel.Children.Add(_comboBox);
                    this.ContentStackPanel.Children.Add(_horizontalStackPanel);
                    break;
                }
            }
        }
    }
}
