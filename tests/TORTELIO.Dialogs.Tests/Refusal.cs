/*
 * Asserts that an action throws DialogsException, or a subtype, with the given status, and returns
 * it for further checks.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Tests;

static class Refusal
{
    // The service refuses with this HTTP status.
    public static async Task<DialogsException> Expect(int status, Func<Task> action)
    {
        var exception = await Assert.ThrowsAnyAsync<DialogsException>(action);
        Assert.Equal(status, exception.StatusCode);
        return exception;
    }
}
