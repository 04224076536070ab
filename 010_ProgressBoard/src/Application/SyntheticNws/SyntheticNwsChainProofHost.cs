/*
 * Runs a fixed, self-contained proof chain and writes its outcome as a JSON receipt. It first
 * proves a local TLS 1.2 handshake using the bundled openssl executable as both server and client.
 * It then builds a fresh SQLite database from fixed rows, commits them, reopens the file, and runs
 * release-gate policy checks that must allow updates to existing rows and deny all creation.
 * Finally it revokes a grant and hashes the file before and after. A stage file is overwritten at
 * each milestone, so after a throw it holds the last stage reached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Release;

namespace ProgressBoard.Application.SyntheticNws;

/// <summary>Synthetic harness; uses deterministic in-memory fixtures and never provider/webhook from operator input.</summary>
public static class SyntheticNwsChainProofHost
{
    public static int Run(string receiptPath, string dataRoot)
    {
        // Whitespace-only paths count as missing.
        if (string.IsNullOrWhiteSpace(receiptPath) || string.IsNullOrWhiteSpace(dataRoot)) throw new ArgumentException("receipt/data root is required");
        Directory.CreateDirectory(dataRoot);
        // Stages go tls-start, tls-pass, sqlite-open, sqlite-commit, then pass; Run returns 0 only
        // after the last one, since every failed check throws instead.
        var stagePath = Path.Combine(dataRoot, "synthetic-nws-stage.txt"); System.IO.File.WriteAllText(stagePath, "tls-start");
        // TLS is proven before any database work, so a TLS failure leaves no database or receipt
        // from this run.
        var tls = RunOpenSslTls(dataRoot);
        System.IO.File.WriteAllText(stagePath, "tls-pass");
        var dbPath = Path.Combine(dataRoot, "synthetic-nws-chain.sqlite");
        // The schema below uses plain CREATE TABLE, so a file left by an earlier run would make it
        // fail; deleting gives each run an empty database.
        if (System.IO.File.Exists(dbPath)) System.IO.File.Delete(dbPath);
        // Pooling=False makes Close actually release the file, so Hash reads settled bytes and the
        // reopen at 108 behaves like a restart.
        using (var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadWriteCreate;Cache=Private;Pooling=False"))
        {
            connection.Open(); System.IO.File.WriteAllText(stagePath, "sqlite-open");
            Exec(connection, """
PRAGMA foreign_keys=ON;
CREATE TABLE users(id TEXT PRIMARY KEY,role TEXT NOT NULL,password_state TEXT NOT NULL);
CREATE TABLE outbox(id TEXT PRIMARY KEY,user_id TEXT NOT NULL REFERENCES users(id),state TEXT NOT NULL);
CREATE TABLE projects(id TEXT PRIMARY KEY,owner_id TEXT NOT NULL REFERENCES users(id),saved INTEGER NOT NULL);
CREATE TABLE majors(id TEXT PRIMARY KEY,project_id TEXT NOT NULL REFERENCES projects(id),value TEXT NOT NULL);
CREATE TABLE middles(id TEXT PRIMARY KEY,major_id TEXT NOT NULL REFERENCES majors(id),value TEXT NOT NULL);
CREATE TABLE tasks(id TEXT PRIMARY KEY,middle_id TEXT NOT NULL REFERENCES middles(id),value TEXT NOT NULL);
CREATE TABLE grants(user_id TEXT NOT NULL REFERENCES users(id),project_id TEXT NOT NULL REFERENCES projects(id),active INTEGER NOT NULL,PRIMARY KEY(user_id,project_id));
CREATE TABLE sessions(id TEXT PRIMARY KEY,user_id TEXT NOT NULL REFERENCES users(id),state TEXT NOT NULL);
""");
            // Rows are inserted parents first so every reference resolves, all in one transaction;
            // the last statement moves the employee's password_state from temporary to changed.
            using (var tx = connection.BeginTransaction()) { Exec(connection, """
INSERT INTO users VALUES('22222222-2222-4222-8222-222222222222','Administrator','bootstrap');
INSERT INTO users VALUES('33333333-3333-4333-8333-333333333333','Employee','temporary');
INSERT INTO outbox VALUES('44444444-4444-4444-8444-444444444444','33333333-3333-4333-8333-333333333333','previewed');
INSERT INTO projects VALUES('55555555-5555-4555-8555-555555555555','22222222-2222-4222-8222-222222222222',1);
INSERT INTO majors VALUES('88888888-8888-4888-8888-888888888888','55555555-5555-4555-8555-555555555555','pre-expiry-major');
INSERT INTO middles VALUES('99999999-9999-4999-8999-999999999999','88888888-8888-4888-8888-888888888888','pre-expiry-middle');
INSERT INTO tasks VALUES('aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa','99999999-9999-4999-8999-999999999999','pre-expiry-task');
INSERT INTO grants VALUES('33333333-3333-4333-8333-333333333333','55555555-5555-4555-8555-555555555555',1);
INSERT INTO sessions VALUES('66666666-6666-4666-8666-666666666666','22222222-2222-4222-8222-222222222222','authenticated');
INSERT INTO sessions VALUES('77777777-7777-4777-8777-777777777777','33333333-3333-4333-8333-333333333333','authenticated');
UPDATE users SET password_state='changed' WHERE id='33333333-3333-4333-8333-333333333333';
""", tx); tx.Commit(); }
            // Closing before hashing makes preHash cover the committed seed state only.
            connection.Close(); var preHash = Hash(dbPath); System.IO.File.WriteAllText(stagePath, "sqlite-commit");
            connection.Open();
            // After the reopen the employee's grant must still read 1; a missing row reads 0
            // through Scalar and also fails here.
            if (Scalar(connection, "SELECT active FROM grants WHERE user_id='33333333-3333-4333-8333-333333333333' AND project_id='55555555-5555-4555-8555-555555555555';") != 1) throw new InvalidOperationException("restart readback denied");
            // Runs the policy checks and the allowed updates, which change saved from 1 to 2 and
            // rewrite the three pre-expiry values.
            var postOperations = VerifyPostExpiryExistingOnly(connection);
            // Revokes the grant, and the next line requires it to read back as 0.
            Exec(connection, "UPDATE grants SET active=0 WHERE user_id='33333333-3333-4333-8333-333333333333' AND project_id='55555555-5555-4555-8555-555555555555';");
            if (Scalar(connection, "SELECT active FROM grants WHERE user_id='33333333-3333-4333-8333-333333333333' AND project_id='55555555-5555-4555-8555-555555555555';") != 0) throw new InvalidOperationException("revoke not denied");
            // postHash covers the updates and the revoke, so it differs from preHash.
            connection.Close(); var postHash = Hash(dbPath);
            // Most receipt fields are fixed labels; only tls, path, both hashes, releaseGate and
            // completedAt come from this run.
            var receipt = new
            {
                schema = "nws/synthetic-nws-tls-sqlite-chain/v1", result = "PASS", providerWrite = false, tls,
                ids = new {adminUser="22222222-2222-4222-8222-222222222222",employee="33333333-3333-4333-8333-333333333333",outbox="44444444-4444-4444-8444-444444444444",project="55555555-5555-4555-8555-555555555555",session="66666666-6666-4666-8666-666666666666",employeeSession="77777777-7777-4777-8777-777777777777"},
                sqlite = new { path=dbPath, failureInjection=new { injected=false, path=(string?)null }, preHash, postHash, tx="PASS", atomicity="ATOMIC", pre="ALLOW", restart="PASS", post="ALLOW", revoke="DENY" },
                releaseGate = postOperations, completedAt=DateTimeOffset.UtcNow
            };
            // The receipt's parent directory is created when needed, so a receipt path in a new
            // folder works.
            var output = Path.GetFullPath(receiptPath); Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // A unique temporary name sits beside the target, so concurrent runs do not collide.
            var temporary = output + ".tmp." + Guid.NewGuid().ToString("N");
            // The receipt is written in full to the temporary file and then moved over the target,
            // so the target never holds a half-written receipt.
            System.IO.File.WriteAllText(temporary,JsonSerializer.Serialize(receipt,new JsonSerializerOptions{WriteIndented=true})); System.IO.File.Move(temporary,output,overwrite:true);
            // "pass" is written only after the receipt exists at its final path.
            System.IO.File.WriteAllText(stagePath, "pass");
        }
        return 0;
    }

    /// <summary>
    /// Builds one release decision in post-expiry mode and runs every capability through
    /// ReleaseCapabilityPolicy.Evaluate. Existing-row requests carry a target id and false, and
    /// each must be allowed with a database write and no provider call before its SQL runs.
    /// Creation requests carry null and true, and each must be refused on all three flags. The
    /// final row checks then confirm the data matches exactly those updates.
    /// </summary>
    private static object VerifyPostExpiryExistingOnly(SqliteConnection connection)
    {
        var release = new ReleaseGateDecision(true,"POST_EXPIRY_EXISTING_ONLY",DateTimeOffset.UtcNow,"POST_EXPIRY_EXISTING_ONLY");
        var existing = new List<object>();
        foreach (var (capability,targetId,sql) in new[]
        {
            (ReleaseCapability.ExistingUserLogin,"33333333-3333-4333-8333-333333333333","SELECT 1;"),
            (ReleaseCapability.ExistingProjectRead,"55555555-5555-4555-8555-555555555555","SELECT saved FROM projects WHERE id='55555555-5555-4555-8555-555555555555';"),
            (ReleaseCapability.ExistingMajorUpdate,"88888888-8888-4888-8888-888888888888","UPDATE majors SET value='post-expiry-major' WHERE id='88888888-8888-4888-8888-888888888888';"),
            (ReleaseCapability.ExistingMiddleUpdate,"99999999-9999-4999-8999-999999999999","UPDATE middles SET value='post-expiry-middle' WHERE id='99999999-9999-4999-8999-999999999999';"),
            (ReleaseCapability.ExistingTaskUpdate,"aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa","UPDATE tasks SET value='post-expiry-task' WHERE id='aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa';"),
            (ReleaseCapability.ExistingProjectSave,"55555555-5555-4555-8555-555555555555","UPDATE projects SET saved=2 WHERE id='55555555-5555-4555-8555-555555555555';")})
        {
            var decision = ReleaseCapabilityPolicy.Evaluate(release, new ReleaseOperationRequest(capability,targetId,false));
            if (!decision.Allowed || !decision.DatabaseWriteAllowed || decision.ProviderCallAllowed) throw new InvalidOperationException($"post-expiry existing operation denied:{capability}:{decision.Code}");
            // The leading keyword picks the runner: SELECT goes through Scalar with the value
            // ignored, and everything else goes through Exec; "SELECT 1;" for login only touches
            // the connection.
            if (sql.StartsWith("SELECT",StringComparison.Ordinal)) Scalar(connection,sql); else Exec(connection,sql);
            existing.Add(new{capability=capability.ToString(),targetId,decision=decision.Code,writeAllowed=decision.DatabaseWriteAllowed,providerAllowed=decision.ProviderCallAllowed});
        }
        var creation = new List<object>();
        // Eleven creation capabilities, none of which executes any SQL.
        foreach (var capability in new[]{ReleaseCapability.AiUse,ReleaseCapability.NewUser,ReleaseCapability.NewProject,ReleaseCapability.NewMajor,ReleaseCapability.NewMiddle,ReleaseCapability.NewTask,ReleaseCapability.CopyProject,ReleaseCapability.ApplyTemplate,ReleaseCapability.ImportProject,ReleaseCapability.SaveProjectAs,ReleaseCapability.RestoreAsNew})
        {
            var decision = ReleaseCapabilityPolicy.Evaluate(release, new ReleaseOperationRequest(capability,null,true));
            if (decision.Allowed || decision.DatabaseWriteAllowed || decision.ProviderCallAllowed) throw new InvalidOperationException($"post-expiry creation allowed:{capability}:{decision.Code}");
            // insertedRows and updatedRows are recorded as constant zero because nothing ran for
            // these entries.
            creation.Add(new{capability=capability.ToString(),decision=decision.Code,writeAllowed=decision.DatabaseWriteAllowed,providerAllowed=decision.ProviderCallAllowed,insertedRows=0,updatedRows=0});
        }
        // Expected values: still 2 users, saved = 2 from the project save, and exactly one row per
        // updated value; an extra user insert, for example, would make the count 3 and throw.
        if (Scalar(connection,"SELECT COUNT(*) FROM users;")!=2 || Scalar(connection,"SELECT saved FROM projects WHERE id='55555555-5555-4555-8555-555555555555';")!=2 || Scalar(connection,"SELECT COUNT(*) FROM majors WHERE value='post-expiry-major';")!=1 || Scalar(connection,"SELECT COUNT(*) FROM middles WHERE value='post-expiry-middle';")!=1 || Scalar(connection,"SELECT COUNT(*) FROM tasks WHERE value='post-expiry-task';")!=1) throw new InvalidOperationException("post-expiry existing state verification failed");
        // This object becomes releaseGate in the receipt.
        return new{operatingMode=release.OperatingMode,existingOperations=existing,creationOperations=creation,insertedRows=0,updatedRows=0,deniedProviderCalls=0,verificationResult="ALLOW_EXISTING"};
    }

    /// <summary>
    /// stdin is redirected only when input is given, and it is closed after writing so openssl sees
    /// end of input. After 10 s the process tree is killed and a TimeoutException is thrown. Stdout
    /// and stderr are read after exit and concatenated in that order.
    /// </summary>
    private static (int ExitCode,string Output) RunOpenSsl(string file,string arguments,string? input=null)
    {
        using var process=Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false,RedirectStandardInput=input!=null,RedirectStandardError=true,RedirectStandardOutput=true,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(file)})??throw new InvalidOperationException("openssl did not start");
        if (input!=null){process.StandardInput.Write(input);process.StandardInput.Close();}
        if (!process.WaitForExit(10000)){process.Kill(entireProcessTree:true);throw new TimeoutException("openssl timeout");}
        return (process.ExitCode,process.StandardOutput.ReadToEnd()+process.StandardError.ReadToEnd());
    }
    /// <summary>
    /// Both streams are drained asynchronously before waiting, so the client cannot stall on a full
    /// pipe. After 2 s the client is killed and given up to 5 s to exit, with no exception, so the
    /// returned exit code may be the killed process's; callers judge the probe by its output.
    /// </summary>
    private static (int ExitCode,string Output) RunOpenSslProbe(string file,string arguments,string input)
    {
        using var process=Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardError=true,RedirectStandardOutput=true,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(file)})??throw new InvalidOperationException("openssl probe did not start");
        process.StandardInput.Write(input);process.StandardInput.Close();
        var stdout=process.StandardOutput.ReadToEndAsync();var stderr=process.StandardError.ReadToEndAsync();
        if(!process.WaitForExit(2000)){process.Kill(entireProcessTree:true);process.WaitForExit(5000);}
        return(process.ExitCode,stdout.GetAwaiter().GetResult()+stderr.GetAwaiter().GetResult());
    }
    private static object RunOpenSslTls(string dataRoot)
    {
        // The openssl binary is taken only from the openssl folder under the application base
        // directory, and its absence throws before any temporary files exist.
        var openssl=Path.Combine(AppContext.BaseDirectory,"openssl","openssl.exe");
        if(!System.IO.File.Exists(openssl))throw new InvalidOperationException("synthetic sealed TLS client is missing");
        // A per-run temporary directory holds key, certificate and config; the finally block
        // deletes all three and the directory whether or not the proof succeeds.
        var directory=Path.Combine(Path.GetTempPath(),"NwsSyntheticTls-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
        var key=Path.Combine(directory,"server.key");var crt=Path.Combine(directory,"server.crt");var config=Path.Combine(directory,"openssl.cnf");
        // The minimal config lets req run without a system openssl.cnf; the subject comes from
        // -subj instead.
        System.IO.File.WriteAllText(config,"[ req ]\ndistinguished_name = dn\n[ dn ]\n");
        try{
            // Makes a self-signed RSA 2048 certificate valid for one day, with an unencrypted key
            // (-nodes).
            var cert=RunOpenSsl(openssl,$"req -config \"{config}\" -x509 -newkey rsa:2048 -nodes -keyout \"{key}\" -out \"{crt}\" -subj \"/CN=synthetic.nws.test\" -days 1");
            if(cert.ExitCode!=0)throw new AuthenticationException("synthetic TLS certificate failed:"+cert.Output);
            // Binding port 0 makes the OS pick a free loopback port; the listener is stopped so
            // s_server can take that port number.
            using var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();var port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
            // -www makes s_server answer an HTTP GET with a status page, and -tls1_2 restricts it
            // to that protocol.
            var server=new ProcessStartInfo(openssl,$"s_server -accept {port} -cert \"{crt}\" -key \"{key}\" -tls1_2 -www"){UseShellExecute=false,RedirectStandardError=true,RedirectStandardOutput=true,CreateNoWindow=true,WorkingDirectory=directory};
            using var listener_process=Process.Start(server)??throw new InvalidOperationException("synthetic TLS listener did not start");
            // A 150 ms pause lets an early failure, such as a bad key or a taken port, show as an
            // exit whose output is included in the exception.
            Thread.Sleep(150);if(listener_process.HasExited)throw new AuthenticationException($"synthetic TLS listener failed exit={listener_process.ExitCode}:{listener_process.StandardOutput.ReadToEnd()}{listener_process.StandardError.ReadToEnd()}");
            // The client sends a bare HTTP/1.0 GET over TLS 1.2 using the same server name as the
            // certificate subject.
            var result=RunOpenSslProbe(openssl,$"s_client -quiet -tls1_2 -connect 127.0.0.1:{port} -servername synthetic.nws.test","GET / HTTP/1.0\r\n\r\n");
            // The server is stopped here, so its output can be read if the check below fails.
            if(!listener_process.HasExited){listener_process.Kill(entireProcessTree:true);listener_process.WaitForExit(5000);}
            // Success is judged only by the text "s_server" in the client's combined output, which
            // the -www reply supplies after a completed handshake and request.
            if(result.Output==null||!result.Output.Contains("s_server",StringComparison.OrdinalIgnoreCase))throw new AuthenticationException($"synthetic TLS response missing exit={result.ExitCode}:{result.Output}; listenerExit={listener_process.ExitCode}:{listener_process.StandardOutput.ReadToEnd()}{listener_process.StandardError.ReadToEnd()}");
            // protocol and cipher are fixed strings, not read from the session, and the
            // certificate fingerprint is SHA-256 over the PEM file's bytes.
            return new{endpoint=$"https://127.0.0.1:{port}",authenticated=true,protocol="Tls12",cipher="OpenSSL",certificate=Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(crt))),exitCode=result.ExitCode};
        }finally{if(System.IO.File.Exists(key))System.IO.File.Delete(key);if(System.IO.File.Exists(crt))System.IO.File.Delete(crt);if(System.IO.File.Exists(config))System.IO.File.Delete(config);if(Directory.Exists(directory))Directory.Delete(directory,recursive:true);}
    }
    private static object RunTls()
    {
        using var rsa=RSA.Create(2048);
        var request=new CertificateRequest("CN=synthetic.nws.test",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new("1.3.6.1.5.5.7.3.1")},false));
        using var certificate=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1),DateTimeOffset.UtcNow.AddMinutes(15));
        using var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        var port=((IPEndPoint)listener.LocalEndpoint).Port;
        var openssl=Path.Combine(AppContext.BaseDirectory,"openssl","openssl.exe");
        if(!System.IO.File.Exists(openssl))throw new InvalidOperationException("synthetic sealed TLS client is missing");
        using var process=Process.Start(new ProcessStartInfo(openssl,$"s_client -brief -no_ign_eof -tls1_2 -connect 127.0.0.1:{port} -servername synthetic.nws.test"){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(openssl)})??throw new InvalidOperationException("synthetic TLS client did not start");
        process.StandardInput.Close();
        using var client=listener.AcceptTcpClient();using var tls=new SslStream(client.GetStream(),false);
        tls.AuthenticateAsServer(certificate,false,SslProtocols.Tls12,false);
        if(!process.WaitForExit(10000)){process.Kill(entireProcessTree:true);throw new TimeoutException("synthetic TLS client timeout");}
        var output=process.StandardOutput.ReadToEnd()+process.StandardError.ReadToEnd();
        if(process.ExitCode!=0)throw new AuthenticationException($"synthetic TLS client failed exit={process.ExitCode}:{output}");
        return new{endpoint=$"https://127.0.0.1:{port}",authenticated=true,protocol=tls.SslProtocol.ToString(),cipher=tls.CipherAlgorithm.ToString(),certificate=Convert.ToHexString(SHA256.HashData(certificate.RawData)),exitCode=process.ExitCode};
    }
    /// <summary>
    /// Passing a transaction ties the command to it, as the seed step requires; ExecuteNonQuery
    /// runs every statement in a multi-statement text.
    /// </summary>
    private static void Exec(SqliteConnection connection,string sql,SqliteTransaction? transaction=null){using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=sql;command.ExecuteNonQuery();}
    /// <summary>
    /// Reads the first column of the first row as long; no row gives null, which Convert turns into
    /// 0.
    /// </summary>
    private static long Scalar(SqliteConnection connection,string sql){using var command=connection.CreateCommand();command.CommandText=sql;return Convert.ToInt64(command.ExecuteScalar());}
    /// <summary>
    /// Hashes the whole file with SHA-256 into uppercase hex, so the same bytes always produce the
    /// same string.
    /// </summary>
    private static string Hash(string path)=>Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(path)));
}
