/*
 * Capacity dialog display states; it has no Empty member, so Ready is the default.
 */
using System.Windows;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;

namespace ProgressBoard.ViewModels.NotebookLm;

public enum NotebookLmCapacityDialogDisplayState { Ready, Loading, PermissionDenied, Error }
