using Microsoft.Data.Sqlite;
using AltaRo.Core;
using ProgressBoard.Application.Common;

namespace ProgressBoard.ViewModels.Master;
