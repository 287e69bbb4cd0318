/*
 * None, being the first member, is the enum's default value.
 */
namespace Shared.Client.Logic;

public enum LogicStatus
{
    None,
    Working,
    Idle
}
