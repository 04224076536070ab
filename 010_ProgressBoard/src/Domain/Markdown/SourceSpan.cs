/*
 * Holds a location in source text as offset, length, line and column.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
namespace ProgressBoard.Domain.Markdown;


using ProgressBoard.Domain.Markdown;

public readonly record struct SourceSpan(int Offset, int Length, int Line, int Column);
