/*
 * Feeds ServerHttp's URL hook from the launcher's configured server address.
 */
using AltaRo;

namespace EvbeVia;

public static partial class ServerHttp
{
    static partial void ReadServerUrl(ref string? url) => url = NwsSettings.ServerUrlFromLauncher();
}
