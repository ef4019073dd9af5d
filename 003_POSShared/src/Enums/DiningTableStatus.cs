/*
 * The four states a dining table can take; Free is 0, the default.
 */
namespace POS.Shared.Enums;

public enum DiningTableStatus
{
    Free,
    Occupied,
    Reserved,
    AwaitingConfirmation
}
