/*
 * Holds the list of company file records, which starts empty rather than null.
 */
namespace ProgressBoard;

public sealed class CompanyFileCatalogState
{
    public List<CompanyFileRecord> Files { get; set; } = [];
}
