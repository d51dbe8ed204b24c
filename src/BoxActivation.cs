/*
 * Tracks one pending activation: Begin stores a site key, a deadline and a new token; Expire
 * clears a deadline that has passed; TryFinish accepts a reply built by Reply only for that key
 * and token, then resets.
 */
namespace PovStrongboxes;

internal sealed class BoxActivation
{
    private string site, token;
    private float deadline;

    internal bool Waiting => deadline > 0f;

    internal string Begin(string key, float until)
    {
        site = key;
        deadline = until;
        return token = System.Guid.NewGuid().ToString("N");
    }

    internal bool Expire(float now)
    {
        if (!Waiting || now < deadline) return false;
        deadline = 0f;
        return true;
    }

    internal bool TryFinish(string key, string wire, out string result)
    {
        result = null;
        if (token == null || site != key || string.IsNullOrEmpty(wire)) return false;
        int split = wire.IndexOf('|');
        // The reply is split at its first bar. With token "t", "ok|t" yields "ok", while "|t" and
        // "ok|x" both fail.
        if (split <= 0 || !string.Equals(wire.Substring(split + 1), token, System.StringComparison.Ordinal)) return false;
        result = wire.Substring(0, split);
        Reset();
        return true;
    }

    internal void Reset()
    {
        site = token = null;
        deadline = 0f;
    }

    internal static string Reply(string result, string token)
        => string.IsNullOrEmpty(token) ? result : result + "|" + token;
}
