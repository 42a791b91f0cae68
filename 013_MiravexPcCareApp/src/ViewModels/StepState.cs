/*
 * Defines the three states a flow step can show: done, current or upcoming.
 */
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Licensing;
using System.Net.Http;

namespace Miravex.PcCare.App.ViewModels;

public enum StepState { Done, Current, Upcoming }
