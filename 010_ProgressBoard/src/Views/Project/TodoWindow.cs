using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.Project.Tasks;

namespace ProgressBoard.Views.Project;
