/*
 * Hierarchy levels, from Project through Small, with ProjectHub last at value 4.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Application.Project;
using ProgressBoard.Core;
using ProgressBoard.Core.Identity;
using ProgressBoard.ViewModels.Hierarchy;
using ProgressBoard.ViewModels.Master;

namespace ProgressBoard.Views.Hierarchy;

public enum HierarchyLevel { Project, Large, Middle, Small, ProjectHub }
