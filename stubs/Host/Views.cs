// Stand-in for the host's view base class: a plain WPF user control.
namespace Finkit.ManicTime.Client.Main.Views;

public class ViewControl : System.Windows.Controls.UserControl
{
}
