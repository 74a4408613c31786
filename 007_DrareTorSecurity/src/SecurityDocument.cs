namespace DrareTor.Security;

/// <summary>
/// The contents of users.json.
/// </summary>
public sealed class SecurityDocument
{
    public string SchemaVersion { get; set; } = "1.0";

    public List<SecurityUser> Users { get; set; } = [];
}
