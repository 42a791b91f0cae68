/*
 * Lists the tones a card control can take: neutral or one of three colors.
 */
using System.Windows;
using System.Windows.Controls;
using Miravex.PcCare.Diagnostics;

namespace Miravex.PcCare.App.Views.Controls;

public enum CardTone { Neutral, Green, Blue, Violet }
