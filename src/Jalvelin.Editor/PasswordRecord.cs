/*
 * Holds a file path with its password and optional error text; Clone copies every field shallowly.
 */
namespace Jalvelin.Editor;

internal sealed class PasswordRecord
{
    public string FilePath { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Error { get; set; }
    public PasswordRecord Clone() => (PasswordRecord)MemberwiseClone();
}
