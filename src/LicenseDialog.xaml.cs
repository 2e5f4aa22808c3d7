/*
 * Takes a license key from the user, checks it with LicenseValidator, and on success saves it to
 * the given path, invalidates the validator's cache and closes with a true dialog result. Every
 * visible string comes from the supplied lookup T, so the dialog carries no fixed text.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace AudioEditorWPF;

public partial class LicenseDialog : Window
{
    private readonly string _licensePath;
    private readonly Func<string, string> T;
    private readonly string _buyUrl;

    public LicenseDialog(string licensePath, Func<string, string> t, string buyUrl)
    {
        _licensePath = licensePath;
        T            = t;
        _buyUrl      = buyUrl;
        InitializeComponent();
        Title               = T("lic_title");
        tbTitle.Text        = T("lic_title");
        tbSub.Text          = T("lic_sub");
        lblBuy.Text         = T("lic_buy");
        tbOr.Text           = T("lic_or");
        btnActivate.Content = T("lic_activate");
        btnCancel.Content   = T("lic_cancel");
    }

    /// <summary>
    /// Shell execute is required so the URL opens in the default handler instead of being run as an
    /// executable.
    /// </summary>
    private void LblBuy_Click(object sender, MouseButtonEventArgs e) =>
        Process.Start(new ProcessStartInfo(_buyUrl) { UseShellExecute = true });

    private void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        // Trimming stops pasted spaces or line breaks from failing validation or being saved.
        var key = txtKey.Text.Trim();
        // A failing key keeps the dialog open so it can be corrected.
        if (!LicenseValidator.IsValidKey(key))
        {
            ShowError(T("lic_invalid"));
            return;
        }
        try
        {
            // The parent folder is created first so the write does not fail on first activation;
            // this does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
            File.WriteAllText(_licensePath, key);
        }
        catch (Exception ex)
        {
            ShowError(T("lic_save_err") + " " + ex.Message);
            return;
        }
        // The cache is invalidated only after a successful write, so a refused key or failed save
        // leaves it untouched.
        LicenseValidator.InvalidateCache();
        MessageBox.Show(T("lic_success"), T("lic_title"), MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    /// <summary>
    /// The label stays visible once shown; each later error replaces its text.
    /// </summary>
    private void ShowError(string message)
    {
        lblError.Text       = message;
        lblError.Visibility = Visibility.Visible;
    }
}
