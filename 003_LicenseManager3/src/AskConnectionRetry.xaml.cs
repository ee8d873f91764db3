/*
 * Modal retry prompt: Retry sets DialogResult true and Close sets it false, so a ShowDialog caller
 * gets true only for Retry.
 */
using LicenseManager3.Services;
using System.Collections.Concurrent;
using System.Windows;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3;

public partial class AskConnectionRetry : Window {
    public AskConnectionRetry() {
        InitializeComponent();
    }

    private void btnRetry_Click(object sender, RoutedEventArgs e) {
        DialogResult = true;
        Close();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e) {
        DialogResult = false;
        Close();
    }
}
