/*
 * Checks whether an account holds a signed licence and keeps an encrypted per-user copy of it.
 * Account names are derived from a folder name. Activate queries an HTTPS endpoint named in an
 * embedded XML configuration, and StoreResponse verifies the RSA-signed envelope before caching it
 * with DPAPI under a hashed file name. Cached verifies that copy again offline on each call, and
 * ReadPublicConfig fetches single configuration values from the same endpoint.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;

internal static class LicenseAccess
{
    internal const bool Required = true;
    internal static bool IsAccountFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        // Trailing separators are trimmed first, because GetFileName returns an empty string for a
        // path that ends in a slash.
        string name = Path.GetFileName(folder.TrimEnd('\\','/'));
        return Regex.IsMatch(name,@"^[a-z0-9]+[_ ][a-z]+$",RegexOptions.IgnoreCase);
    }
    internal static string Account(string folder)
    {
        string name = Path.GetFileName(folder.TrimEnd('\\','/')).ToLowerInvariant().Replace(' ','_');
        // Strips the 9-character "_resident" suffix, so "foo resident" becomes "foo". Other names
        // turn underscores into dots, so "foo_bar" becomes "foo.bar".
        return name.EndsWith("_resident") ? name.Substring(0,name.Length - 9) : name.Replace('_','.');
    }
    /// <summary>
    /// Loaded during type initialisation, so a missing resource surfaces as a
    /// TypeInitializationException on first use of this class.
    /// </summary>
    private static readonly XElement configuration = ReadConfiguration();
    private static string DirectoryPath { get { return Path.Combine(AppStorage.Root,"licenses"); } }
    private static string CacheFile(string account)
    {
        using (var h = SHA256.Create())
            return Path.Combine(DirectoryPath, BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(Project()+"/"+account))).Replace("-",""))+".dat";
    }
    internal static bool Verify(string envelope,string account,string publicKey,string project="chat-overlay")
    {
        try {
            var parts = envelope.Split('.'); if (parts.Length != 2) return false;
            byte[] payload = Convert.FromBase64String(parts[0]);
            var fields = Encoding.UTF8.GetString(payload).Split('\n');
            // The payload must have exactly five newline-separated fields: a fixed tag, the
            // project, the account, a GUID and "enabled". Every comparison is exact and
            // case-sensitive.
            if (fields.Length!=5 || fields[0]!="HUDLICENSE2" || fields[1]!=project || fields[2]!=account || !Guid.TryParse(fields[3],out _) || fields[4]!="enabled") return false;
            // PersistKeyInCsp=false keeps the imported public key out of persistent key
            // containers. The signature is checked over the raw payload bytes with SHA-256.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicKey);
                return rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(parts[1])); }
        } catch { return false; }
    }
    private static XElement ReadConfiguration()
    {
        using (var stream = typeof(LicenseAccess).Assembly.GetManifestResourceStream("ClientLicense.xml"))
        {
            if (stream == null) throw new InvalidOperationException("Embedded license configuration is missing.");
            return XDocument.Load(stream).Root;
        }
    }
    internal static string Project() { return configuration.Element("Project").Value; }
    internal static string PublicKey() { return configuration.Element("PublicKey").Value; }
    internal static bool Cached(string account)
    {
        try {
            // Decryption is bound to the current Windows user. A missing file, another user's data
            // or a failed verification all give false.
            string cached = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(CacheFile(account)),null,DataProtectionScope.CurrentUser));
            return Verify(cached,account,PublicKey(),Project());
        } catch { return false; }
    }
    internal static void StoreResponse(string envelope,string account,string publicKey,string project,string cacheFile)
    {
        envelope = envelope.Trim();
        if (envelope == "NOT_FOUND" || envelope == "INVALID" || envelope == "DENIED")
        {
            // Throwing from finally makes sure Rejected is raised even when deleting the cache
            // fails, replacing that exception.
            try { File.Delete(cacheFile); } finally { throw new Rejected(); }
        }
        if (!Verify(envelope,account,publicKey,project)) throw new InvalidOperationException("No valid license response. Click Register on the license HUD, then choose the folder again.");
        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
        File.WriteAllBytes(cacheFile,ProtectedData.Protect(Encoding.UTF8.GetBytes(envelope),null,DataProtectionScope.CurrentUser));
    }
    internal sealed class Rejected : Exception
    { internal Rejected() : base("The server reports no active license for this account.") {} }
    private sealed class TimedClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        { var r = base.GetWebRequest(uri); r.Timeout = 15000; return r; }
    }
    internal static string Activate(string account)
    {
        var cfg = configuration;
        Uri endpoint; if (!Uri.TryCreate(cfg.Element("Endpoint").Value,UriKind.Absolute,out endpoint) || endpoint.Scheme!="https")
            throw new InvalidOperationException("Licensing requires a configured HTTPS endpoint.");
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        string response;
        using (var client = new TimedClient()) { client.Encoding = Encoding.UTF8;
            // The random t value makes each request URL distinct.
            response = client.DownloadString(endpoint.AbsoluteUri+"?action=lookup&project="+Uri.EscapeDataString(cfg.Element("Project").Value)+"&name="+Uri.EscapeDataString(account)+"&t="+Guid.NewGuid().ToString("N"));
        }
        StoreResponse(response,account,cfg.Element("PublicKey").Value,cfg.Element("Project").Value,CacheFile(account));
        // This point is reached only after StoreResponse has verified and cached the response. The
        // untrimmed text is returned.
        return response;
    }
    internal static string ReadPublicConfig(string key)
    {
        Uri endpoint;
        if (!Uri.TryCreate(configuration.Element("Endpoint").Value,UriKind.Absolute,out endpoint) || endpoint.Scheme!="https") throw new InvalidOperationException("Invalid endpoint");
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (var client=new TimedClient()) { client.Encoding=Encoding.UTF8;
            string response=client.DownloadString(endpoint.AbsoluteUri+"?action=config_get&project="+Uri.EscapeDataString(Project())+"&key="+Uri.EscapeDataString(key)+"&t="+Guid.NewGuid().ToString("N"));
            return ParsePublicConfig(response,key);
        }
    }
    internal static string ParsePublicConfig(string response,string key)
    {
        var js=new JavaScriptSerializer(); var data=js.Deserialize<System.Collections.Generic.Dictionary<string,object>>(response);
        object value,project,returnedKey;
        // The reply must echo this project and the requested key exactly and carry a string value.
        // Anything else throws.
        if (data==null || !data.TryGetValue("project",out project) || !Equals(project,Project()) || !data.TryGetValue("key",out returnedKey) || !Equals(returnedKey,key) || !data.TryGetValue("value",out value) || !(value is string)) throw new InvalidOperationException("Invalid update response");
        return ((string)value).Trim();
    }
}
