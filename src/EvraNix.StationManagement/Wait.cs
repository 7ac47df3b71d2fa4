namespace EvraNix.StationManagement;

/// <summary>
/// An answer that waiting longer does not change: it ends a <see cref="Wait.Until"/> at once.
/// </summary>
public class DefinitiveFailure(string message) : Exception(message);

public static class Wait
{
    /// <summary>
    /// Asks <paramref name="check"/> until it answers null. Any other answer is why not yet, and so is
    /// an exception, but a <see cref="DefinitiveFailure"/>: that one ends the wait.
    /// </summary>
    /// <exception cref="TimeoutException">Still not after <paramref name="timeout"/>: names what and the last why.</exception>
    public static async Task Until(string what, TimeSpan timeout, Func<Task<string?>> check, TimeSpan? poll = null)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            string? why;
            try { why = await check(); }
            catch (Exception e) when (e is not DefinitiveFailure) { why = e.Message; }

            if (why is null) return;
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"{what}: not after {timeout.TotalSeconds:0.#} s — last: {why}");
            await Task.Delay(poll ?? TimeSpan.FromMilliseconds(500));
        }
    }
}
