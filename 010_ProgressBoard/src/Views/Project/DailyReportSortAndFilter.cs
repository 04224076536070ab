/*
 * Sort modes and settled filters for daily reports.
 */
using System.Windows;
using ProgressBoard.Application.Common;

namespace ProgressBoard.Views.Project;

public enum DailyReportSortMode { ByProject, Newest }

public enum DailyReportSettledFilter { All, Unsettled, Settled }
