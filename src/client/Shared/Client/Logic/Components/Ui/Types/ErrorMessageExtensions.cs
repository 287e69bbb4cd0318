/*
 * Treats null, or a message that is null or empty, as no error.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public static class ErrorMessageExtensions
{
    public static bool HasError(this ErrorMessage? errorMessage) => !string.IsNullOrEmpty(errorMessage?.Message);
}
