/*
 * Resource kinds: vehicle or equipment, valued 0 and 1.
 */
using System.Text.Json;
using System.Windows;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ProgressBoard.Resources;

public enum ResourceKind { Vehicle, Equipment }
