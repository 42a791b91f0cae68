/*
 * Holds one activity entry as three display strings, compared by value.
 */
namespace Miravex.PcCare.App.ViewModels;

public sealed record RecentActivity(string Title, string Detail, string When);
