/*
 * Lays out the activation prompt as one stack built in code, and hands the typed code to the
 * licence service on each Activate click.
 */
using LanleRen.Core.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace LanleRen.WPF.Dialogs;

/// <summary>
/// Shown at start when no active licence loads. It shows why, with this machine's code, and
/// returns true only when ActivationLicenseService.TryActivate accepts the entered code.
/// </summary>
public class ActivationWindow : Window{
    /// <summary>
    /// Letters are forced to upper case as they are typed, so TryActivate receives the code in
    /// upper case.
    /// </summary>
    private readonly TextBox _code=new(){Padding=new Thickness(4),Margin=new Thickness(0,4,0,8),CharacterCasing=CharacterCasing.Upper};
    private readonly TextBlock _error=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick,Margin=new Thickness(0,0,0,8)};
    public ActivationWindow(string reason){Title="Software Activation";Width=480;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterScreen;ResizeMode=ResizeMode.NoResize;Background=Brushes.White;
    var p=new StackPanel{Margin=new Thickness(24)};
    p.Children.Add(new TextBlock{Text="SOFTWARE ACTIVATION",FontWeight=FontWeights.Bold,FontSize=20,Foreground=new SolidColorBrush(Color.FromRgb(15,23,42))});
    p.Children.Add(new TextBlock{Text=reason,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12),Foreground=Brushes.DimGray});
    p.Children.Add(new TextBlock{Text="Machine code",FontWeight=FontWeights.SemiBold});
    // Read-only but still a text box, so the machine code can be selected and copied.
    p.Children.Add(new TextBox{Text=ActivationLicenseService.GetMachineCode(),IsReadOnly=true,Padding=new Thickness(4),Margin=new Thickness(0,4,0,10)});
    p.Children.Add(new TextBlock{Text="Activation code",FontWeight=FontWeights.SemiBold});p.Children.Add(_code);p.Children.Add(_error);
    var activate=new Button{Content="Activate",IsDefault=true,Padding=new Thickness(16,8,16,8),HorizontalAlignment=HorizontalAlignment.Right,Background=new SolidColorBrush(Color.FromRgb(37,99,235)),Foreground=Brushes.White,BorderThickness=new Thickness(0)};
    // A refused code leaves the window open with the service's reason shown. Only success sets
    // DialogResult, which closes the window.
    activate.Click+=(_,_)=>{if(ActivationLicenseService.TryActivate(_code.Text,out _,out var error))DialogResult=true;else _error.Text=error;};
    // Focus goes to the code box once the window is shown, so typing and Enter, through the
    // default Activate button, work at once.
    p.Children.Add(activate);Content=p;Loaded+=(_,_)=>_code.Focus();}
}
