namespace Miravex.PcCare.App.Services;

/// <summary>
/// NotActivated is the first member, so an unset PlanState reads as NotActivated.
/// </summary>
public enum PlanState { NotActivated, Trial, Paid, Expired, RegisteredElsewhere, ConfirmingPayment, Checking, Unknown }
public enum OutcomeTone { Neutral, Good, Attention, Problem }

/// <summary>
/// Idle is the default for an unset scan state.
/// </summary>
public enum ScanOperationState { Idle, Starting, Running, Completed, Failed, OutcomeUnavailable, Cancelled }
