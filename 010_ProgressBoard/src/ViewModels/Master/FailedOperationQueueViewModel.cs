using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Common;

namespace ProgressBoard.ViewModels.Master;
