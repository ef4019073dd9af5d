/*
 * A key and value pair, both stored as strings that default to empty.
 */
namespace POS.Shared.Entities;

public class AppSetting
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
