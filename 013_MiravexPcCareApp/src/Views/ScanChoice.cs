/*
 * Lists the scan kinds a user can pick; None, the first value, is the default when nothing is
 * chosen.
 */
namespace Miravex.PcCare.App.Views;

public enum ScanChoice { None, QuickScan, FullScan, FolderScan, Mrt }
