/*
 * Display states for the calendar workspace, Empty by default.
 */
using System.Windows;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Session;

namespace ProgressBoard.ViewModels.Calendar;

public enum CalendarWorkspaceDisplayState { Empty, Ready, Loading, PermissionDenied, Error }
