using Miravex.PcCare.App.SettingsUi;
using Miravex.PcCare.App.ViewModels;
using Miravex.PcCare.App.Views.Controls;
using Miravex.PcCare.Licensing;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace Miravex.PcCare.App.Views;

/// <summary>
/// Dismissed is the first member, so an unset result counts as dismissed.
/// </summary>
public enum UpgradeDialogChoice { Dismissed, Primary, Secondary }
