/*
 * An enum with exactly two values, Show and Hide.
 */
namespace Shared.Client.App;

public enum ShowOrHide
{
    Show,
    Hide
}
