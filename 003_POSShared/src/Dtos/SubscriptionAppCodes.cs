namespace POS.Shared.Dtos;

/// <summary>
/// The apps a subscription grants, in display order, with their names.
/// </summary>
public static class SubscriptionAppCodes
{
    public static readonly IReadOnlyList<string> All = ["WINDOWS_POS", "CAPTAIN", "PRINT_BRIDGE", "OUTLET_HUB", "TABLET_POS", "REPORTS", "FUTURE_APP"];

    public static string DisplayName(string appCode) => appCode switch
    {
        "WINDOWS_POS" => "Windows POS",
        "CAPTAIN" => "Captain app",
        "PRINT_BRIDGE" => "Print Bridge",
        "OUTLET_HUB" => "Outlet Hub",
        "TABLET_POS" => "Tablet POS",
        "REPORTS" => "Reports app",
        "FUTURE_APP" => "Future apps",
        _ => appCode
    };
}
