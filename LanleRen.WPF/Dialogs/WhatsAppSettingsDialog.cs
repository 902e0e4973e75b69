/*
 * A code-built WPF window that shows the link state of a WhatsApp Web connector, displays a
 * pairing QR image when one is offered, and stores a send-by-default preference. The constructor
 * loads saved settings, builds the layout and wires the events. RefreshAsync is the single path
 * that polls the connector, writes the result into the shared _settings object, saves it, and
 * repaints the status card and QR. It runs on Loaded, every two seconds from the timer until the
 * window closes, and after each connect attempt.
 */
using LanleRen.Services.Services;
using LanleRen.WPF.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace LanleRen.WPF.Dialogs;

public class WhatsAppSettingsDialog : Window{
    private readonly WhatsAppSettingsService _service=new();
    private readonly WhatsAppWebConnectorService _connector=new();
    private readonly CheckBox _sendDefault=new(){Content="Send WhatsApp message by default for new entries",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,8)};
    private readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,0),Foreground=Brushes.DimGray};
    private readonly TextBlock _stateTitle=new(){FontWeight=FontWeights.Bold,FontSize=15,Foreground=Brushes.White};
    private readonly TextBlock _linkedNumber=new(){FontSize=12,Foreground=Brushes.White,Opacity=.92,Margin=new Thickness(0,3,0,0)};
    private readonly Border _statusCard=new(){CornerRadius=new CornerRadius(10),Padding=new Thickness(16),Background=new SolidColorBrush(Color.FromRgb(100,116,139)),Margin=new Thickness(0,12,0,8)};
    private readonly Image _qr=new(){Width=230,Height=230,Stretch=Stretch.Uniform,Visibility=Visibility.Collapsed,Margin=new Thickness(0,6,0,8)};
    private readonly Border _qrCard=new(){Visibility=Visibility.Collapsed,CornerRadius=new CornerRadius(10),BorderBrush=new SolidColorBrush(Color.FromRgb(203,213,225)),BorderThickness=new Thickness(1),Padding=new Thickness(12),Background=new SolidColorBrush(Color.FromRgb(248,250,252)),Margin=new Thickness(0,4,0,10)};
    private readonly Button _connect=new(){Content="Connect / Generate QR",Padding=new Thickness(16,9,16,9),Margin=new Thickness(0,0,8,0),Background=new SolidColorBrush(Color.FromRgb(37,99,235)),Foreground=Brushes.White,BorderThickness=new Thickness(0)};
    private readonly Button _refresh=new(){Content="Refresh Status",Padding=new Thickness(14,9,14,9),Margin=new Thickness(0,0,8,0)};
    /// <summary>
    /// The "every 2 seconds" hint in RefreshAsync is literal text, so a change here must be
    /// mirrored there.
    /// </summary>
    private readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromSeconds(2)};
    /// <summary>
    /// Refreshes and the Save button both write this one object, so saving the checkbox also
    /// persists the latest connection fields.
    /// </summary>
    private LanleRen.Core.Models.WhatsAppSettings _settings=new();
    public WhatsAppSettingsDialog(){Title="Melnoro Software Solutions - WhatsApp Settings";Width=590;Height=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;Background=Brushes.White;_settings=_service.Get();_sendDefault.IsChecked=_settings.SendMessageByDefault;_status.Text=_settings.LastStatus;var p=new StackPanel{Margin=new Thickness(26)};p.Children.Add(new TextBlock{Text="WHATSAPP WEB",FontWeight=FontWeights.Bold,FontSize=22,Foreground=new SolidColorBrush(Color.FromRgb(15,23,42))});p.Children.Add(new TextBlock{Text="Connect your centre number to send customer transaction updates.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,0),Foreground=Brushes.DimGray});
    var statusStack=new StackPanel();
    statusStack.Children.Add(_stateTitle);
    statusStack.Children.Add(_linkedNumber);
    _statusCard.Child=statusStack;
    p.Children.Add(_statusCard);
    p.Children.Add(_status);var qrStack=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};var qrHint=new TextBlock{Text="Scan from WhatsApp > Linked devices",FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center,Foreground=new SolidColorBrush(Color.FromRgb(15,23,42))};qrStack.Children.Add(qrHint);qrStack.Children.Add(_qr);_qrCard.Child=qrStack;p.Children.Add(_qrCard);p.Children.Add(_sendDefault);
    var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,0)};
    // The button stays disabled until the connect-then-refresh sequence ends. Any error message
    // shown here is replaced by the next timer refresh, since each refresh rewrites _status.
    _connect.Click+=async(_,_)=>{_connect.IsEnabled=false;try{await _connector.ConnectAsync();await RefreshAsync();}catch(Exception ex){_status.Text=ex.Message;}finally{_connect.IsEnabled=true;}};
    _refresh.Click+=async(_,_)=>await RefreshAsync();
    var save=new Button{Content="Save Settings",Padding=new Thickness(14,9,14,9),Background=Brushes.SeaGreen,Foreground=Brushes.White,BorderThickness=new Thickness(0)};
    // The checkbox is read only here, so toggling it without saving changes nothing. In WPF,
    // setting DialogResult throws unless the window was opened with ShowDialog.
    save.Click+=(_,_)=>{_settings.SendMessageByDefault=_sendDefault.IsChecked==true;_service.Save(_settings);DialogResult=true;Close();};
    actions.Children.Add(_connect);
    actions.Children.Add(_refresh);
    actions.Children.Add(save);
    // Loaded refreshes once before starting the timer, so the first state appears without a
    // two-second wait. Closed stops the timer so ticks no longer reach the connector after the
    // window is gone.
    p.Children.Add(actions);Content=p;_timer.Tick+=async(_,_)=>await RefreshAsync();Loaded+=async(_,_)=>{await RefreshAsync();_timer.Start();};Closed+=(_,_)=>_timer.Stop();}
    private async System.Threading.Tasks.Task RefreshAsync()
    {
        WhatsAppConnectorStatus status=await _connector.GetStatusAsync();
        _settings.IsConnected=status.Connected;
        _settings.LinkedNumber=status.LinkedNumber;
        _settings.LastStatus=status.Message;
        // Settings are saved on every refresh, not only when Save is clicked.
        _service.Save(_settings);
        _status.Text=status.Message;
        bool hasQr=!string.IsNullOrWhiteSpace(status.QrDataUrl);
        // Connected takes priority over a QR. For example, Connected false with a non-blank
        // QrDataUrl gives the blue "QR READY" card, while Connected true gives green whatever
        // QrDataUrl holds.
        _stateTitle.Text=status.Connected ? "● CONNECTED" : hasQr ? "● QR READY — WAITING FOR SCAN" : "● NOT CONNECTED";
        // The "+" is prepended to the stored number. A connected session without a number gets the
        // generic active text.
        _linkedNumber.Text=status.Connected && !string.IsNullOrWhiteSpace(status.LinkedNumber) ? "Linked number: +" + status.LinkedNumber : status.Connected ? "Your WhatsApp Web session is active" : "Live status checks automatically every 2 seconds";
        _statusCard.Background=new SolidColorBrush(status.Connected ? Color.FromRgb(5,150,105) : hasQr ? Color.FromRgb(37,99,235) : Color.FromRgb(100,116,139));
        // With no QR data, both the image and its card are hidden and decoding is skipped.
        if(!hasQr){_qr.Visibility=Visibility.Collapsed;_qrCard.Visibility=Visibility.Collapsed;return;}
        // Everything up to and including the first comma, the data-URL header, is dropped. With no
        // comma, IndexOf gives -1, so the whole string is decoded. OnLoad reads the stream fully
        // in EndInit, so disposing it afterwards is fine. Freeze makes the image immutable. Any
        // decode or image error hides the QR card.
        try{string data=status.QrDataUrl;var bytes=Convert.FromBase64String(data.Substring(data.IndexOf(',')+1));using var ms=new System.IO.MemoryStream(bytes);var img=new BitmapImage();img.BeginInit();img.CacheOption=BitmapCacheOption.OnLoad;img.StreamSource=ms;img.EndInit();img.Freeze();_qr.Source=img;_qr.Visibility=Visibility.Visible;_qrCard.Visibility=Visibility.Visible;}catch{_qr.Visibility=Visibility.Collapsed;_qrCard.Visibility=Visibility.Collapsed;}
    }
}
