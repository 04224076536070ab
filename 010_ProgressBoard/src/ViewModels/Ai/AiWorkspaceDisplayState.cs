/*
 * Display states for the AI workspace; Empty is the default value.
 */
using System.Windows;
using ProgressBoard.Application.Ai;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Session;

namespace ProgressBoard.ViewModels.Ai;

public enum AiWorkspaceDisplayState { Empty, Ready, Loading, PermissionDenied, Error }
