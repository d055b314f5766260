/*
 * Hosts the onboarding view model: darkens the title bar, binds it, closes when the flow
 * completes, and starts its initialization once loaded.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Beacon.App;

public partial class OnboardingWindow : Window
{
    public OnboardingViewModel ViewModel { get; }

    public OnboardingWindow(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        NativeWindowTheme.UseDarkTitleBar(this);
        DataContext = ViewModel = viewModel;
        viewModel.Completed += Close;
        Loaded += async (_, _) => await viewModel.InitializeAsync();
    }
}
