/*
 * Sends mail from, to, subject, body and attachment list, and asynchronously returns a string.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.Master;

namespace ProgressBoard.Outsourcing;

public interface IOutsourceMailTransport
{
    Task<string> SendAsync(
        string from, string to, string subject, string body,
        IReadOnlyList<string> attachments, CancellationToken ct);
}
