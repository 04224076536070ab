/*
 * Proves that a project saved by one process can be read back by a freshly started one.
 * WriteAndRestart adds a new project to data.json under an isolated root, then starts the given
 * executable with ReadArgument, the root, the receipt path, the generated ids and its own process
 * id. ReadBack runs in that child, waits for the writer to exit, reloads data.json and writes a
 * JSON receipt marked PASS or FAIL.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProgressBoard.Application.Shell;

public static class PmV6RestartProofHost
{
    public const string WriteArgument = "--pm-v6-restart-proof";
    public const string ReadArgument = "--pm-v6-restart-readback";
    private const string Sentinel = ".pm-v6-isolated";

    /// <summary>
    /// Throws if the root fails validation; returns 0 once the child has started, or 82 when no
    /// process was started.
    /// </summary>
    public static int WriteAndRestart(string executable, string root, string receiptPath)
    {
        var validatedRoot = ValidateRoot(root);
        var data=Path.Combine(validatedRoot,"data.json");
        // Seeds an empty project list so that the load below has a file to read.
        if(!System.IO.File.Exists(data))System.IO.File.WriteAllText(data,"{\"プロジェクト\":[]}"+Environment.NewLine);
        var projectId=Guid.NewGuid(); var basicId=Guid.NewGuid(); var jobId=Guid.NewGuid(); var writerPid=Environment.ProcessId;
        var service=new ProgressDataService(); var board=System.IO.File.Exists(data)?service.Load(data):new BoardData();
        var project=new ProjectData{ProjectId=projectId,Name="PM v6 project restart proof",Kind="受注",PartnerCode="TEST-ONLY",EndDate=DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"),BasicInfo=new BasicInfoData{BasicInfoId=basicId,ProjectId=projectId,CreatorUserId=1}};
        // Returns 81 if the freshly generated id is already present, before anything is saved.
        if(board.Projects.Any(x=>x.ProjectId==projectId)) return 81; board.Projects.Add(project); service.Save(data,board,Path.Combine(validatedRoot,"archive"),false);
        // The root is passed without its trailing separator and the receipt path is made absolute,
        // so the child resolves both the same way.
        using var child=Process.Start(new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,ArgumentList={ReadArgument,validatedRoot.TrimEnd(Path.DirectorySeparatorChar),Path.GetFullPath(receiptPath),projectId.ToString("D"),basicId.ToString("D"),jobId.ToString("D"),writerPid.ToString(CultureInfo.InvariantCulture)}});
        return child is null ? 82 : 0;
    }
    public static int ReadBack(string root,string receiptPath,Guid projectId,Guid basicInfoId,Guid jobId,int writerProcessId)
    {
        var validatedRoot=ValidateRoot(root); var assembly=typeof(PmV6RestartProofHost).Assembly; var build=assembly.GetCustomAttributes<AssemblyMetadataAttribute>().SingleOrDefault(x=>x.Key=="NwsBuildId")?.Value??"UNSEALED";
        var hash=Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(assembly.Location))); var writerExited=WaitForWriterExit(writerProcessId);
        var projects=new ProgressDataService().Load(Path.Combine(validatedRoot,"data.json")).Projects.Where(x=>x.ProjectId==projectId).ToArray();
        var basic=projects.Length==1?projects[0].BasicInfo:null;
        // PASS needs the writer gone, a different process id, exactly one project with the id, and
        // basic info that matches both ids.
        var pass=writerExited&&writerProcessId!=Environment.ProcessId&&projects.Length==1&&basic is not null&&basic.BasicInfoId==basicInfoId&&basic.ProjectId==projectId;
        // Returns 84 when the receipt lies outside the root; otherwise the receipt goes to a
        // uniquely named temporary file first and is then moved over the final path.
        var finalReceipt=Path.GetFullPath(receiptPath); if(!IsWithin(validatedRoot,finalReceipt)) return 84; var temporary=finalReceipt+".tmp-"+Guid.NewGuid().ToString("N");
        System.IO.File.WriteAllText(temporary,JsonSerializer.Serialize(new{schema="nws/pm-project-restart-proof/v1",result=pass?"PASS":"FAIL",buildId=build,readBackBuildId=build,exeSha256=hash,jobId,projectId,basicInfoId,duplicateCount=projects.Length,writerProcessId,childProcessId=Environment.ProcessId,processRestarted=writerProcessId!=Environment.ProcessId,writerExited,capturedAt=DateTimeOffset.Now},new JsonSerializerOptions{WriteIndented=true}));
        System.IO.File.Move(temporary,finalReceipt,true); return pass?0:85;
    }
    private static bool WaitForWriterExit(int writerProcessId)
    {
        // Waits up to 30 seconds; an ArgumentException means no process has that id, which counts
        // as exited.
        try{using var writer=Process.GetProcessById(writerProcessId);return writer.WaitForExit(30000);}
        catch(ArgumentException){return true;}
    }
    private static string ValidateRoot(string root)
    {
        // Returns the full root ending in exactly one separator, so IsWithin cannot match a
        // sibling folder whose name only starts with the root's name.
        var fullRoot=Path.GetFullPath(root);if(!Path.IsPathFullyQualified(root)||!Directory.Exists(fullRoot)||!System.IO.File.Exists(Path.Combine(fullRoot,Sentinel)))throw new InvalidOperationException("隔離試験rootを確認できません。");return fullRoot.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
    }
    private static bool IsWithin(string root,string path)=>path.StartsWith(root,StringComparison.OrdinalIgnoreCase);
}
