using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.Application.Common;

namespace ProgressBoard.Views.Project;
