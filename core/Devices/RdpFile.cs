using System.Text.RegularExpressions;

namespace SecManager.Core.Devices;

/// <summary>Inhalt einer .rdp-Datei für Secure-Connect (Remotedesktop).</summary>
public static class RdpFile
{
    /// <summary>Die .rdp-Datei, oder null und eine Meldung bei unzulässiger Eingabe.</summary>
    public static (string? Content, string? Error) Build(string host, string user, bool fullScreen)
    {
        (host, user) = ((host ?? "").Trim(), (user ?? "").Trim());
        if (host == "") return (null, "Bitte den Zielrechner (Name oder IP-Adresse) angeben.");
        if ((host + user).IndexOfAny(['\r', '\n']) >= 0) return (null, "Zeilenumbrüche sind in Host und Benutzername nicht erlaubt.");
        // A name or IPv4 address, or an IPv6 address in brackets, each with an optional :port.
        var m = Regex.Match(host, @"^(?:\[(?<h>[0-9A-Fa-f:.]+)\]|(?<h>[A-Za-z0-9.-]+))(?::(?<p>\d{1,5}))?$");
        if (!m.Success || Uri.CheckHostName(m.Groups["h"].Value) == UriHostNameType.Unknown
            || m.Groups["p"].Success && int.Parse(m.Groups["p"].Value) is < 1 or > 65535)
            return (null, $"„{host}“ ist kein gültiger Zielrechner (Name oder IP-Adresse, optional mit :Port).");
        // Windows user names: DOMAIN\name or name@domain, without the characters Windows forbids.
        if (user.Length > 104 || user.Any(c => char.IsControl(c) || "\"/[]:;|=,+*?<>".Contains(c)))
            return (null, "Der Benutzername enthält unzulässige Zeichen.");
        var lines = new List<string>
        {
            "full address:s:" + host,
            "screen mode id:i:" + (fullScreen ? 2 : 1),
            "prompt for credentials:i:1",
            "authentication level:i:2",
            "enablecredsspsupport:i:1",
            "redirectclipboard:i:1",
            "redirectprinters:i:0",
            "redirectdrives:i:0"
        };
        if (user != "") lines.Insert(1, "username:s:" + user);
        return (string.Join("\r\n", lines) + "\r\n", null);
    }
}
