/// <summary>
/// Holds this release's fixed values: its version string, an RSA public key in the XML form that
/// .NET's RSA classes import, and the manifest address, which is read once from an environment
/// variable when the class is first used and falls back to a built-in default when the variable is
/// unset.
/// </summary>
static class Os1ReleaseInfo
{
    internal const string Version = "1.3.0";
    /// <summary>
    /// OS1_MANIFEST_URL replaces the release manifest URL, which is also the fleet API's base.
    /// </summary>
    internal static readonly string ManifestUrl = System.Environment.GetEnvironmentVariable("OS1_MANIFEST_URL") ?? "https://updates.os1.example/updates/stable.json";
    internal const string PublicKeyXml = "<RSAKeyValue><Modulus>wVgtX5nxBC4H/1a9cj7lkXKUXdpjyEKog4FNoMea3ggCb/T2A4F+I/B5i9okAKO2PZbHpfIHeZj6Ci58CLq2BBEO86gVhYjQ2cyZDsZLHRrcpV+cdC5WsPHGB2pAESjrfbKTaHX3ZZgoaTylmuPXHD75TKu2i6QyEJ9I0EbTNUxCZ5vZpp23wLoaVsbR90uKh35Bu5/RUZcDSFRyXXSWCFjSphC/0yHU4SNC+3eGbd7p1Ny9YvkbfTXt6pGFgnf0Rjl8RcVYMSoVYT7xXcGg27xy6RTfGZ4NudwsAbizx/+Jb/90bHiZFk5CTE5tIkK4E9aE3Y64nbN39QuXd8s/Qf3qbf+xbVrJzj4WseJazhxXpkd7C83XZObBG/ifKnNAPen1GzE3rCzz1I36KdyvJFHE5f+ft1OnWFP+82tgPrBk+BKOyAaCeu1+Uw2Yj0vxjlrATzEzT3HqYNf+uluPg0KugeXLxWVXgO99ZURRlvf31NsfZvhAmbEPFAkdQ1K5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
