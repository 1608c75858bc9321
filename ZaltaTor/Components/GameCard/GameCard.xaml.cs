/*
 * Code-behind for a WPF user control that takes its view model from DataContext when loaded and
 * builds parts of its UI on that view model's request. The view model raises two events: one adds
 * a status TextBlock to ServerStatusGrid, the other adds a ComboBoxItem to ServerSelector. When
 * the user changes the selection, the chosen item's text is passed to the view model's depot
 * instance as the selected start option.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTor.Components.GameCard;

public partial class GameCard : System.Windows.Controls.UserControl
{
   /// <summary>
   /// Null until the first Loaded, so SetServerSelected does nothing before then.
   /// </summary>
   private GameCardViewModel m_GameCardViewModel;

   public GameCard()
   {
      this.InitializeComponent();
   }

   private void SetServerSelected(string p_Name)
   {
      m_GameCardViewModel?.GameCardService.DepotInstance.SetSelectedStartOption(p_Name);
   }

   private void ViewModel_AddUiServerElementRequested(object p_Sender, GameCardViewModel.UiElementArgGameCard p_E)
   {
      TextBlock _TextBlock = new TextBlock
      {
         Text = p_E.Text,
         Foreground = p_E.ForegroundBrush,
         HorizontalAlignment = HorizontalAlignment.Center,
         VerticalAlignment = VerticalAlignment.Center
      };

      // These bindings replace the Text and Foreground set just above; their paths resolve against
      // the DataContext the TextBlock inherits once it is added to the grid.
      _TextBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(p_E.NameBindingPath));
      _TextBlock.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(p_E.ForegroundBrushBindingPath));
      this.ServerStatusGrid.Children.Add(_TextBlock);
   }

   private void ViewModel_AddUiServerSelectorElementRequested(object p_Sender, GameCardViewModel.UiElementArgGameCard p_E)
   {
      ComboBoxItem _ComboBoxItem = new ComboBoxItem
      {
         Content = p_E.Text,
         IsSelected = p_E.IsSelected
      };

      // The item's Content is the string that ServerSelector_OnSelectionChanged later passes to
      // SetServerSelected.
      this.ServerSelector.Items.Add(_ComboBoxItem);
   }

   private void GameCard_OnLoaded(object p_Sender, System.Windows.RoutedEventArgs p_E)
   {
      // A DataContext of another type makes this cast throw; a null one passes the cast and is
      // caught by the next check.
      this.m_GameCardViewModel = (GameCardViewModel)this.DataContext;
      if (this.m_GameCardViewModel == null)
         throw new System.NullReferenceException("The data context of the settings window is null.");
      // Subscribing before OnLoaded lets element requests raised during OnLoaded reach these
      // handlers.
      this.m_GameCardViewModel.e_AddUiServerElementRequested += ViewModel_AddUiServerElementRequested;
      this.m_GameCardViewModel.e_AddUiServerSelectorElementRequested += ViewModel_AddUiServerSelectorElementRequested;
      this.m_GameCardViewModel.OnLoaded();
   }

   /// <summary>
   /// Loaded subscribes again and fetches the servers' status anew, so their elements go too.
   /// </summary>
   private void GameCard_OnUnloaded(object p_Sender, System.Windows.RoutedEventArgs p_E)
   {
      this.m_GameCardViewModel.e_AddUiServerElementRequested -= ViewModel_AddUiServerElementRequested;
      this.m_GameCardViewModel.e_AddUiServerSelectorElementRequested -= ViewModel_AddUiServerSelectorElementRequested;
      this.ServerStatusGrid.Children.Clear();
   }

   /// <summary>
   /// With no selected item, an empty name is passed on.
   /// </summary>
   private void ServerSelector_OnSelectionChanged(object p_Sender, SelectionChangedEventArgs p_E)
   {
      // Get Selected Server.
      ComboBoxItem _ComboBoxItem = (p_Sender as System.Windows.Controls.ComboBox)?.SelectedItem as ComboBoxItem;
      // Set Selected Server.
      this.SetServerSelected(_ComboBoxItem?.Content.ToString() ?? string.Empty);
   }
}
