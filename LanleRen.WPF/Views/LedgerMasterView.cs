/*
 * Shows the customer ledgers from LedgerService in a read-only grid, filters them from a search
 * box, and opens LedgerDialog to create or alter one. The full list is cached in _all on Loaded
 * and on Refresh, and each keystroke re-filters that cache without calling the service again.
 * Double-click and "Alter Selected" pass the selected row, or null when nothing is selected, while
 * "+ New Ledger" always passes null. A dialog that returns true causes a full reload.
 */
using LanleRen.Core.Models; using LanleRen.Services.Services; using LanleRen.WPF.Dialogs; using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media; namespace LanleRen.WPF.Views; public sealed class LedgerMasterView : UserControl{
 /// <summary>
 /// _all keeps the last unfiltered list, so the grid shows either this list itself or a filtered
 /// copy of it.
 /// </summary>
 private readonly LedgerService _service=new(); private readonly DataGrid _grid=new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,Margin=new Thickness(0,14,0,0)}; private readonly TextBox _search=new(){Width=260,Height=32,VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(10,0,10,0)}; private List<CustomerLedger> _all=[];
 /// <summary>
 /// Filtering runs on every text change against the cached list.
 /// </summary>
 public LedgerMasterView(){var root=new DockPanel{Margin=new Thickness(24),LastChildFill=true};var head=new StackPanel();head.Children.Add(new TextBlock{Text="LEDGER MASTER",FontSize=22,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(15,23,42))});head.Children.Add(new TextBlock{Text="Create, search and alter your customer/jeweller ledgers.",Foreground=Brushes.DimGray,Margin=new Thickness(0,4,0,12)});var toolbar=new DockPanel();_search.TextChanged+=(_,_)=>ApplyFilter();_search.ToolTip="Search name or mobile";DockPanel.SetDock(_search,Dock.Left);toolbar.Children.Add(_search);var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};actions.Children.Add(Button("Refresh",(_,_)=>RefreshData(),false));actions.Children.Add(Button("Alter Selected",(_,_)=>OpenEditor(_grid.SelectedItem as CustomerLedger),false));actions.Children.Add(Button("+ New Ledger",(_,_)=>OpenEditor(null),true));toolbar.Children.Add(actions);head.Children.Add(toolbar);DockPanel.SetDock(head,Dock.Top);root.Children.Add(head);
 // Loading is hooked to Loaded, so the service is queried each time the control enters the visual
 // tree.
 _grid.Columns.Add(new DataGridTextColumn{Header="Ledger Name",Binding=new System.Windows.Data.Binding("LedgerName"),Width=new DataGridLength(2,DataGridLengthUnitType.Star)});_grid.Columns.Add(new DataGridTextColumn{Header="Mobile",Binding=new System.Windows.Data.Binding("Mobile"),Width=150});_grid.Columns.Add(new DataGridTextColumn{Header="GSTIN / PAN",Binding=new System.Windows.Data.Binding("GSTIN"),Width=155});_grid.Columns.Add(new DataGridTextColumn{Header="State",Binding=new System.Windows.Data.Binding("StateName"),Width=140});_grid.Columns.Add(new DataGridTextColumn{Header="Opening Cash",Binding=new System.Windows.Data.Binding("ClosingBalanceText"),Width=135});_grid.MouseDoubleClick+=(_,_)=>OpenEditor(_grid.SelectedItem as CustomerLedger);root.Children.Add(_grid);Content=root;Loaded+=(_,_)=>RefreshData();
 }
 public void RefreshData(){_all=_service.GetAllLedgers();ApplyFilter();}
 /// <summary>
 /// Blank or whitespace-only input shows the cached list directly. Otherwise rows are kept whose
 /// name or mobile contains the key, ignoring case, so "98" keeps any mobile containing 98.
 /// </summary>
 private void ApplyFilter(){var key=_search.Text.Trim();_grid.ItemsSource=string.IsNullOrEmpty(key)?_all:_all.Where(x=>x.LedgerName.Contains(key,StringComparison.OrdinalIgnoreCase)||x.Mobile.Contains(key,StringComparison.OrdinalIgnoreCase)).ToList();}
 /// <summary>
 /// The dialog is modal and owned by the hosting window; cancelling leaves the grid unchanged.
 /// </summary>
 private void OpenEditor(CustomerLedger? ledger){var dialog=new LedgerDialog(ledger){Owner=Window.GetWindow(this)};if(dialog.ShowDialog()==true)RefreshData();}
 /// <summary>
 /// Primary buttons get a green fill with white text, and the others get white with dark text.
 /// </summary>
 private static Button Button(string text,RoutedEventHandler click,bool primary){var b=new Button{Content=text,Margin=new Thickness(8,0,0,0),Padding=new Thickness(14,7,14,7),Background=primary?new SolidColorBrush(Color.FromRgb(5,150,105)):Brushes.White,Foreground=primary?Brushes.White:new SolidColorBrush(Color.FromRgb(30,41,59)),BorderBrush=new SolidColorBrush(Color.FromRgb(203,213,225)),BorderThickness=new Thickness(1)};b.Click+=click;return b;}
}
