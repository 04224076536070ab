namespace ProgressBoard.Application.Ai;

public static partial class MaterialGuard
{
    /// <summary>Word and Excel files are opened as zip packages; txt, md and csv are checked as text.</summary>
    private static Verdict Inspect(string path, CancellationToken cancel)
    {
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext is ".docx" or ".xlsx" ? InspectOffice(path, ext, cancel) : InspectText(path, cancel);
    }
}
