using System.Text.RegularExpressions;
using PellaFen.Application.SystemServices;

namespace PellaFen.Infrastructure.Foundation;

/// <summary>
/// Masks tokens, secrets, bearer values and e-mail addresses before text reaches a log or a crash
/// report.
/// </summary>
public sealed partial class SensitiveDataRedactor : ISensitiveDataRedactor
{
    public const string Mask = "[REDACTED]";

    private static readonly string[] SensitiveNameParts =
        ["token", "secret", "password", "authorization", "credential", "cookie", "email"];

    public string Redact(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        value = NamedValuePattern().Replace(value, match => match.Groups["name"].Value + match.Groups["separator"].Value + Mask);
        value = BearerPattern().Replace(value, "Bearer " + Mask);
        return EmailPattern().Replace(value, Mask);
    }

    public bool IsSensitiveProperty(string propertyName) =>
        !string.IsNullOrEmpty(propertyName) &&
        SensitiveNameParts.Any(part => propertyName.Contains(part, StringComparison.OrdinalIgnoreCase));

    [GeneratedRegex(@"(?<name>\b[A-Za-z_]*(?:token|secret|password|credential)[A-Za-z_]*|\bcode|\bapi_?key)(?<separator>""?\s*[:=]\s*""?)[^\s&"",;]+", RegexOptions.IgnoreCase)]
    private static partial Regex NamedValuePattern();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase)]
    private static partial Regex BearerPattern();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();
}
