/*
 * Probes a COM automation server named by a ProgID, which an environment variable can override,
 * and returns a snapshot of its version, current profile, mailbox address and the installed
 * bitness read from the registry. Inspect creates the server and reads through its Session. In
 * finally blocks it releases the session before the application, and the mailbox helper releases
 * its objects innermost first. An unregistered ProgID or a COMException yields a snapshot carrying
 * error text instead of throwing.
 */
namespace PrineRel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

public sealed class WindowsOutlookCapabilitySource : IOutlookCapabilitySource
{
    public OutlookCapabilitySnapshot Inspect()
    {
        var progId = Environment.GetEnvironmentVariable("BRILEVIO_OUTLOOK_PROGID") ?? "Outlook.Application";
        var type = Type.GetTypeFromProgID(progId);
        if (type is null)
        {
            // The first argument is false only on this path; bitness is still looked up because it
            // comes from the registry, not from COM.
            return new OutlookCapabilitySnapshot(false,null,InstalledBitness(),null,"ProgID is not registered.",null);
        }

        dynamic? application = null; dynamic? session = null;
        try
        {
            application = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Outlookを起動できません。");
            string? version = Convert.ToString(application.Version);
            session = application.Session;
            string? profile = Convert.ToString(session.CurrentProfileName);
            string? mailbox = CurrentMailboxAddress(session);
            return new OutlookCapabilitySnapshot(true,version,InstalledBitness(),profile,null,mailbox);
        }
        catch(COMException exception)
        {
            // Error text is the HResult as eight uppercase hex digits, e.g. -2147467259 becomes
            // 0x80004005.
            return new OutlookCapabilitySnapshot(true,null,InstalledBitness(),null,$"0x{exception.HResult:X8}",null);
        }
        finally { Release(session); Release(application); }
    }

    private static string? CurrentMailboxAddress(dynamic session)
    {
        dynamic? user = null; dynamic? entry = null; dynamic? exchange = null;
        try
        {
            user = session.CurrentUser;
            entry = user.AddressEntry;
            // A COMException here leaves exchange null, so the code falls back to user.Address.
            try { exchange = entry.GetExchangeUser(); }
            catch (COMException) { }
            string? text = exchange is null
                ? null
                : Convert.ToString(exchange.PrimarySmtpAddress);
            // A blank or whitespace SMTP address also takes the fallback.
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return Convert.ToString(user.Address);
        }
        catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return null; }
        finally { Release(exchange); Release(entry); Release(user); }
    }

    private static string? InstalledBitness()
    {
        // Versions are checked newest first, the 64-bit view before the 32-bit one; the first
        // value matching x64 or x86 in any case wins, returned with its stored casing.
        foreach (var version in new[]{"16.0","15.0","14.0"})
        foreach (var view in new[]{RegistryView.Registry64,RegistryView.Registry32})
        using (var hive=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))
        using (var key=hive.OpenSubKey($@"SOFTWARE\Microsoft\Office\{version}\Outlook"))
        {
            var value=Convert.ToString(key?.GetValue("Bitness"));
            if(string.Equals(value,"x64",StringComparison.OrdinalIgnoreCase)||string.Equals(value,"x86",StringComparison.OrdinalIgnoreCase))return value;
        }
        return null;
    }

    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // This drops every wrapper reference at once, so the object must not be used
            // afterwards.
            Marshal.FinalReleaseComObject(value);
        }
    }
}
