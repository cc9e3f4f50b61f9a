using System;
using System.Threading.Tasks;

namespace Murmur;

/// <summary>Asks the service for its newest version.</summary>
internal static class Updates
{
    public sealed class Available
    {
        public string Version, Url;
    }

    /// <summary>The newer version and its link, or null when this one is current or the check fails.</summary>
    public static async Task<Available> Check()
    {
        try
        {
            var text = await Api.Http.GetStringAsync(Settings.Server.TrimEnd('/') + "/api/version");
            var j = Api.ParseObject(text);
            var version = Api.Str(j, "version");
            if (!Version.TryParse(version, out var theirs) || theirs <= typeof(Updates).Assembly.GetName().Version) return null;
            return new Available { Version = version, Url = Api.Str(j, "url") };
        }
        catch (Exception e)
        {
            Log.Write("update check: " + e.Message);
            return null;
        }
    }
}
