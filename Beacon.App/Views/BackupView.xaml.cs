/*
 * Code-behind for the backup screen: loading the view runs the model's LoadAsync, and typed
 * passwords are copied into the model.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is BackupViewModel vm)
        {
            await vm.LoadAsync();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloading wipes the password from both the box and the model, so it does not outlive the
        // screen.
        BackupPassword.Clear();
        if (DataContext is BackupViewModel vm)
        {
            vm.Password = "";
        }
    }

    private void PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is BackupViewModel vm)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so it is
            // pushed into the model by hand.
            vm.Password = BackupPassword.Password;
        }
    }
}
