/*
 * Project knowledge display states; Loading comes before Ready, unlike the sibling display enums.
 */
using System.Windows;
using System.Security.Cryptography;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.Markdown;
using ProgressBoard.Core.Session;

namespace ProgressBoard.ViewModels.Markdown;

public enum ProjectKnowledgeDisplayState { Empty, Loading, Ready, PermissionDenied, Error }
