/*
 * Display states for the NotebookLm panel, in the same order as the AI and calendar enums.
 */
using System.Windows;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Core.Session;
using ProgressBoard.Outsourcing;

namespace ProgressBoard.ViewModels.NotebookLm;

public enum NotebookLmPanelDisplayState { Empty, Ready, Loading, PermissionDenied, Error }
