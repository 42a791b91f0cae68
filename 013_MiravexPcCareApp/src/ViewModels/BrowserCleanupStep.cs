using Miravex.PcCare.Diagnostics;
using Miravex.PcCare.Security;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>Whole-flow step driving the step indicator.</summary>
public enum BrowserCleanupStep { Browsers, Data, Review, Results }
