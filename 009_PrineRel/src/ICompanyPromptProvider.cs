/*
 * Declares one cancellable async call that returns a string result.
 */
using System.Text.Json;
using AltaRo;

namespace PrineRel;

public interface ICompanyPromptProvider
{
    Task<string> GetAsync(CancellationToken cancel);
}
