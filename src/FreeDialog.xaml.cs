/*
 * Dialog whose button opens ProductUrl through the shell. A failed launch is silently ignored.
 */
using System.Diagnostics;
using System.Windows;

namespace IRCapture;

public partial class FreeDialog : Window
{
    public const string ProductUrl =
        "https://shop.example/product/ir-capture-license/";

    public FreeDialog() => InitializeComponent();

    private void Get_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(ProductUrl) { UseShellExecute = true }); } catch { }
    }
}
