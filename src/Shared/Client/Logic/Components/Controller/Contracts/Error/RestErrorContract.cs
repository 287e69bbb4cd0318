/*
 * The base error body; its optional Message is the error text.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class RestErrorContract
{
    public string? Message { get; set; }
}
