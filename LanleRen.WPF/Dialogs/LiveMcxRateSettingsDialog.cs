/*
 * Reads the saved settings once into _settings, fills the controls from them, then loads the
 * contract lists after the window appears. Save parses the four premiums, copies the controls back
 * onto that same settings object and stores it. Values the dialog does not show therefore go back
 * exactly as they were read.
 */
using LanleRen.WPF.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace LanleRen.WPF.Dialogs;

/// <summary>
/// Live MCX or Fixed / Manual pricing, the gold and silver contracts and the four premiums. Save
/// stores them through LiveMcxRateService and closes with true.
/// </summary>
public class LiveMcxRateSettingsDialog : Window{
    private readonly LiveMcxRateService _service=new();
    private readonly LiveRateSettings _settings;
    private readonly RadioButton _live=new(){Content="Live MCX (MCX price + premium)",GroupName="PricingMode",Margin=new Thickness(0,4,0,2)};
    private readonly RadioButton _fixed=new(){Content="Fixed / Manual (enter your flat rate)",GroupName="PricingMode",Margin=new Thickness(0,2,0,8)};
    private readonly ComboBox _goldContract=new(){Margin=new Thickness(0,2,0,8)};
    private readonly ComboBox _silverContract=new(){Margin=new Thickness(0,2,0,8)};
    /// <summary>
    /// The premium boxes run gold purchase, gold sale, silver purchase, silver sale. Their labels
    /// give gold in Rs per 10g and silver in Rs per kg.
    /// </summary>
    private readonly TextBox _goldPurchase=new(),_goldSale=new(),_silverPurchase=new(),_silverSale=new();
    private readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,Margin=new Thickness(0,4,0,8)};
    public LiveMcxRateSettingsDialog(){Title="Live MCX Rate Settings";Width=460;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;Background=Brushes.White;
    _settings=_service.GetSettings();
    // Any stored value other than 1 selects Fixed / Manual.
    _live.IsChecked=_settings.UseLivePricing==1;_fixed.IsChecked=_settings.UseLivePricing!=1;
    // Premiums show with two decimals, such as 500.00.
    _goldPurchase.Text=_settings.GoldPurchasePremium.ToString("F2");_goldSale.Text=_settings.GoldSalePremium.ToString("F2");_silverPurchase.Text=_settings.SilverPurchasePremium.ToString("F2");_silverSale.Text=_settings.SilverSalePremium.ToString("F2");
    var p=new StackPanel{Margin=new Thickness(22)};
    p.Children.Add(new TextBlock{Text="LIVE MCX RATES",FontWeight=FontWeights.Bold,FontSize=20,Foreground=new SolidColorBrush(Color.FromRgb(15,23,42))});
    p.Children.Add(new TextBlock{Text="Pricing mode",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,0)});p.Children.Add(_live);p.Children.Add(_fixed);
    p.Children.Add(new TextBlock{Text="Gold contract"});p.Children.Add(_goldContract);
    p.Children.Add(new TextBlock{Text="Silver contract"});p.Children.Add(_silverContract);p.Children.Add(_status);
    foreach(var (label,box) in new[]{("Gold purchase premium (Rs / 10g)",_goldPurchase),("Gold sale premium (Rs / 10g)",_goldSale),("Silver purchase premium (Rs / kg)",_silverPurchase),("Silver sale premium (Rs / kg)",_silverSale)}){box.Margin=new Thickness(0,2,0,6);p.Children.Add(new TextBlock{Text=label});p.Children.Add(box);}
    var save=new Button{Content="Save Settings",Padding=new Thickness(14,8,14,8),HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,8,0,0),Background=Brushes.SeaGreen,Foreground=Brushes.White,BorderThickness=new Thickness(0)};
    save.Click+=(_,_)=>Save();p.Children.Add(save);Content=p;
    // Gold loads before silver, one after the other. A Save pressed before a list fills finds no
    // selection for it and keeps the saved expiry.
    Loaded+=async(_,_)=>{await LoadContractsAsync(_goldContract,"Gold",_settings.GoldExpiry);await LoadContractsAsync(_silverContract,"Silver",_settings.SilverExpiry);};}
    /// <summary>
    /// The saved contract is preselected. A feed that cannot be reached leaves the list empty and
    /// keeps the saved contract on save.
    /// </summary>
    private async System.Threading.Tasks.Task LoadContractsAsync(ComboBox combo,string metal,string savedExpiry)
    {
        // If the saved expiry is missing from the list, the first contract is preselected, so Save
        // would then store that one. An empty list leaves nothing selected.
        try{var contracts=await _service.LoadContractsAsync(metal);combo.ItemsSource=contracts;combo.SelectedItem=contracts.Find(c=>c.Expiry==savedExpiry)??contracts.FirstOrDefault();}
        catch(Exception ex){_status.Text=$"{metal} contracts could not be loaded: {ex.Message}";}
    }
    private void Save()
    {
        // All four premiums must parse as decimals in the current culture before anything is
        // written. On the first failure the warning shows, and the settings and window are left as
        // they were.
        if(!decimal.TryParse(_goldPurchase.Text,out var gp)||!decimal.TryParse(_goldSale.Text,out var gs)||!decimal.TryParse(_silverPurchase.Text,out var sp)||!decimal.TryParse(_silverSale.Text,out var ss)){MessageBox.Show("Enter valid premiums.","Live MCX Rate Settings",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        // Stored as the integer flag 1 for live and 0 for fixed.
        _settings.UseLivePricing=_live.IsChecked==true?1:0;
        // When no contract is selected, as after a failed load, the expiry already saved is kept.
        _settings.GoldExpiry=(_goldContract.SelectedItem as LiveContractOption)?.Expiry??_settings.GoldExpiry;
        _settings.SilverExpiry=(_silverContract.SelectedItem as LiveContractOption)?.Expiry??_settings.SilverExpiry;
        _settings.GoldPurchasePremium=gp;_settings.GoldSalePremium=gs;_settings.SilverPurchasePremium=sp;_settings.SilverSalePremium=ss;
        // The premiums are stored as typed with no range check, so zero or negative values are
        // saved too.
        _service.SaveSettings(_settings);
        DialogResult=true;
    }
}
