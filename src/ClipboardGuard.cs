/*
 * Watches the Windows clipboard through a hidden message-only window and posts JSON findings to a
 * local HTTP endpoint. Start creates the window and registers it as a clipboard listener, so each
 * WM_CLIPBOARDUPDATE reaches WndProc and then OnClipboardUpdate. That method reads the text, runs
 * ScanSecret, then compares any wallet address with the previous one held in _lastCoin, _lastValue
 * and _lastAt. Reports are fire-and-forget, and two capped sets suppress repeats.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObdeRa.UI;

/// <summary>
/// Clipboard protection.
///
/// Two signals come from ONE clipboard-change listener (AddClipboardFormatListener).
/// Both are posted to the local guardian as live findings:
///
///  1. CLIPPER: a cryptocurrency address is replaced between two copies a few
///     seconds apart. The copies fall within SwapWindowMs, have different
///     addresses and the same coin family.
///
///  2. CREDENTIAL EXPOSURE: a secret-shaped value (AWS/GitHub/Slack/Google/
///     Stripe key, PEM private key, JWT) is on the clipboard. Infostealers rip
///     the clipboard, so a secret sitting there is the finding.
///     PRIVACY: we report only the secret TYPE. The value never leaves the
///     device.
/// </summary>
public sealed class ClipboardGuard : NativeWindow, IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    /// <summary>
    /// Parent value that makes CreateHandle produce a message-only window: it receives messages
    /// such as clipboard updates but is never shown.
    /// </summary>
    private const int HWND_MESSAGE = -3;
    private const int SwapWindowMs = 2500;

    /// <summary>
    /// Wallet patterns are anchored with ^ and $, so the whole trimmed clipboard text must be one
    /// address; the first matching entry names the coin family.
    /// </summary>
    private static readonly (string Coin, Regex Rx)[] Wallets =
    {
        ("eth", new Regex("^0x[a-fA-F0-9]{40}$", RegexOptions.Compiled)),
        ("btc", new Regex("^(bc1[a-z0-9]{20,80}|[13][a-km-zA-HJ-NP-Z1-9]{25,34})$", RegexOptions.Compiled)),
    };

    /// <summary>
    /// Secret patterns search anywhere in the text; their order matters because ScanSecret acts
    /// only on the first entry that matches.
    /// </summary>
    private static readonly (string Type, Regex Rx)[] Secrets =
    {
        ("AWS access key", new Regex(@"\b(?:AKIA|ASIA|AROA|AIDA)[0-9A-Z]{16}\b", RegexOptions.Compiled)),
        ("GitHub token", new Regex(@"\bgh[posru]_[A-Za-z0-9]{36,}\b", RegexOptions.Compiled)),
        ("Slack token", new Regex(@"\bxox[baprs]-[A-Za-z0-9-]{10,}\b", RegexOptions.Compiled)),
        ("Google API key", new Regex(@"\bAIza[0-9A-Za-z\-_]{35}\b", RegexOptions.Compiled)),
        ("Stripe secret key", new Regex(@"\b(?:sk|rk)_live_[0-9A-Za-z]{20,}\b", RegexOptions.Compiled)),
        ("private key", new Regex(@"-----BEGIN (?:RSA |EC |OPENSSH |DSA |PGP )?PRIVATE KEY-----", RegexOptions.Compiled)),
        ("JWT", new Regex(@"\beyJ[A-Za-z0-9_-]{10,}\.eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\b", RegexOptions.Compiled)),
    };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private DateTime _lastAt = DateTime.MinValue;
    private readonly HashSet<string> _reported = new(); // swap dedupe
    private readonly HashSet<string> _reportedSecrets = new();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    public void Start()
    {
        CreateHandle(new CreateParams { Parent = (IntPtr)HWND_MESSAGE });
        AddClipboardFormatListener(Handle);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_CLIPBOARDUPDATE)
        {
            // Exceptions are swallowed so a failure while handling one clipboard change never
            // propagates out of the window procedure.
            try { OnClipboardUpdate(); } catch { }
        }
        base.WndProc(ref m);
    }

    private void OnClipboardUpdate()
    {
        string text;
        try
        {
            // Non-text content ends handling here, and so does a clipboard read that throws, for
            // example while another process holds the clipboard open.
            if (!Clipboard.ContainsText()) return;
            text = (Clipboard.GetText() ?? "").Trim();
        }
        catch { return; }
        if (text.Length == 0) return;

        // Credential exposure is checked on every copy (type only, no value kept)
        if (text.Length <= 8192) ScanSecret(text);

        // Clipper check: same coin, different address, within SwapWindowMs
        // of the previous address copy.
        if (text.Length < 20 || text.Length > 120) return;
        // The length gate ahead of this lets every possible match through: ETH addresses are 42
        // characters and BTC ones 23 to 83.
        string coin = null;
        foreach (var (c, rx) in Wallets)
            if (rx.IsMatch(text)) { coin = c; break; }
        // Non-address text returns before the state update, so an ordinary copy between two
        // address copies doesn't reset the comparison.
        if (coin == null) return;

        var now = DateTime.UtcNow;
        // Example: an ETH copy at t=0 and a different ETH copy at t=1.2 s gives 1200 ≤ 2500 and
        // reports; the same copy at t=3 s, a BTC copy or the identical address does not.
        if (_lastCoin == coin && _lastValue != null && _lastValue != text
            && (now - _lastAt).TotalMilliseconds <= SwapWindowMs)
        {
            var key = _lastValue + "->" + text;
            if (_reported.Add(key))
            {
                // Once 201 pairs are stored the whole set is emptied, including the key just
                // added, so older pairs can report again.
                if (_reported.Count > 200) _reported.Clear();
                _ = ReportAsync(coin, _lastValue, text);
            }
        }
        // State is updated on every address copy, reported or not, so each comparison is against
        // the most recent address.
        _lastCoin = coin;
        _lastValue = text;
        _lastAt = now;
    }

    private string _lastCoin;
    private string _lastValue;

    private void ScanSecret(string text)
    {
        // Only the first pattern in Secrets order that matches is handled; a repeat of that match
        // returns without trying later patterns.
        foreach (var (type, rx) in Secrets)
        {
            var m = rx.Match(text);
            if (!m.Success) continue;
            // Dedupe per (type, value) so re-copying the same secret doesn't
            // re-fire; a NEW secret of the same type does.
            var key = type + ":" + m.Value.GetHashCode();
            // String hash codes are randomized per process in .NET, so this dedupe lasts only for
            // the current run.
            if (!_reportedSecrets.Add(key)) return;
            if (_reportedSecrets.Count > 200) _reportedSecrets.Clear();
            _ = ReportSecretAsync(type);
            return;
        }
    }

    /// <summary>CREDENTIAL EXPOSURE. TYPE only; the value is never sent.</summary>
    private static async Task ReportSecretAsync(string type)
    {
        // The payload carries only the type label and fixed wording; nothing derived from the
        // matched text is included.
        var f = new
        {
            family = "credential-exposure",
            severity = "warning",
            confidence = 0.8,
            name = type + " detected in clipboard",
            evidence = "clipboard",
            whyDangerous = "A " + type + " is currently on your clipboard. Infostealer malware harvests the clipboard, so a secret sitting there can be captured. ObdeRa reports only that a secret of this TYPE was seen — the value never leaves your device.",
            attack = new { tactic = "Credential Access", id = "T1552.001", name = "Unsecured Credentials: Credentials In Files" },
            recommendation = new
            {
                action = "clear_clipboard",
                why = "Clear your clipboard; rotate if this device may be infected",
                steps = new[]
                {
                    "Copy something harmless to overwrite the secret on your clipboard",
                    "Avoid pasting secrets through clipboard managers that keep history",
                    "If this device may be compromised, rotate the exposed credential",
                },
            },
        };
        try
        {
            var json = JsonSerializer.Serialize(f);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The response is not inspected, and any failure, including the 3-second timeout, is
            // discarded so the fire-and-forget caller never sees an exception.
            await Http.PostAsync("http://127.0.0.1:7734/api/local-finding", content);
        }
        catch { }
    }

    /// <summary>
    /// Up to 14 characters pass unchanged; longer ones keep the first 8 and last 6 around an
    /// ellipsis, so a 42-character ETH address shows as 15.
    /// </summary>
    private static string Trunc(string a) =>
        a.Length <= 14 ? a : a.Substring(0, 8) + "…" + a.Substring(a.Length - 6);

    private static async Task ReportAsync(string coin, string original, string swapped)
    {
        var f = new
        {
            family = "data-financial-theft",
            severity = "critical",
            confidence = 0.85,
            name = "clipboard cryptocurrency-address hijack (clipper)",
            evidence = "clipboard",
            whyDangerous =
                $"A copied {coin.ToUpperInvariant()} address was replaced in the clipboard within {SwapWindowMs} ms: " +
                $"{Trunc(original)} → {Trunc(swapped)}. This is the signature of a clipboard hijacker (clipper) — " +
                "verify the address character-by-character before sending funds.",
            attack = new { tactic = "Impact", id = "T1565.002", name = "Data Manipulation: Transmitted Data Manipulation" },
            recommendation = new
            {
                action = "warn_verify_address",
                why = "Verify the wallet address before sending",
                steps = new[]
                {
                    "Do NOT send funds — the pasted address may be the attacker's",
                    "Re-copy the address and confirm every character matches the source",
                    "Run a full malware scan; a clipper is running in your user session",
                },
            },
        };
        try
        {
            var json = JsonSerializer.Serialize(f);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            await Http.PostAsync("http://127.0.0.1:7734/api/local-finding", content);
        }
        catch { }
    }

    public void Dispose()
    {
        try { RemoveClipboardFormatListener(Handle); } catch { }
        try { DestroyHandle(); } catch { }
    }
}
