using System.Security.Cryptography;
using System.Text;

namespace MelsaLix.Core;

/// <summary>
/// What .NET Framework 4.8 lacks and newer frameworks have, written once for both.
/// </summary>
public static class Compat
{
    /// <summary>SHA-256 of the UTF-8 text as lowercase hex.</summary>
    public static string Sha256Hex(string text)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Waits for the task at most <paramref name="timeout"/>, then throws <see cref="TimeoutException"/>.
    /// The task itself goes on; its failure is observed so it never surfaces unobserved.
    /// </summary>
    public static async Task WithTimeout(this Task task, TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource();
        if (await Task.WhenAny(task, Task.Delay(timeout, cancel.Token)).ConfigureAwait(false) != task)
        {
            _ = task.ContinueWith(static t => t.Exception, TaskScheduler.Default);
            throw new TimeoutException();
        }
        cancel.Cancel();
        await task.ConfigureAwait(false);
    }
}
