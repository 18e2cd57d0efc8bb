using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using ObdeRa.Stubs;
using Xunit;

namespace ObdeRa.UI.Tests;

/// <summary>
/// Mono has no clipboard listener, so each copy is followed by the WM_CLIPBOARDUPDATE that Windows
/// would send; the findings are read where they arrive, at the guardian's stand-in.
/// </summary>
public class ClipboardGuardTests : IDisposable
{
    private const string EthA = "0x1111111111111111111111111111111111aaaaaa";
    private const string EthB = "0x2222222222222222222222222222222222bbbbbb";
    private readonly Guardian _guardian = new();
    private readonly ClipboardGuard _guard = new();

    public ClipboardGuardTests() => _guardian.Start();

    private void Copy(string text)
    {
        Clipboard.SetText(text);
        var update = Message.Create(IntPtr.Zero, 0x031D, IntPtr.Zero, IntPtr.Zero);
        typeof(ClipboardGuard).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(_guard, new object[] { update });
    }

    /// <summary>Waits for the given count, then a little longer so that a surplus finding would show.</summary>
    private JsonElement[] Findings(int count)
    {
        RunningApp.WaitFor(() => _guardian.Findings.Count >= count);
        Thread.Sleep(300);
        return _guardian.Findings.Select(f => JsonDocument.Parse(f).RootElement).ToArray();
    }

    [Fact]
    public void ClipperSwapIsReportedOnce()
    {
        Copy(EthA);
        Copy(EthB);
        var swap = Assert.Single(Findings(1));
        Assert.Equal("data-financial-theft", swap.GetProperty("family").GetString());
        Assert.Equal("critical", swap.GetProperty("severity").GetString());
        Assert.Contains("0x111111…aaaaaa → 0x222222…bbbbbb", swap.GetProperty("whyDangerous").GetString());

        Copy(EthA); // B->A: a new swap
        Copy(EthB); // A->B again: already reported
        Copy("send it to 0x3333333333333333333333333333333333cccccc today"); // not an address alone
        Copy("bc1qar0srrr7xfkvy5l643lydnw9re59gtzzwf5mdq"); // another coin
        Copy("1BoatSLRHtKNngkdXEeobR76b53LETtpyT"); // BTC swap
        var why = Findings(3).Select(f => f.GetProperty("whyDangerous").GetString()).ToArray();
        Assert.Equal(3, why.Length);
        Assert.Contains("0x222222…bbbbbb → 0x111111…aaaaaa", why[1]);
        Assert.Contains("bc1qar0s…wf5mdq → 1BoatSLR…ETtpyT", why[2]);
    }

    [Fact]
    public void SecretIsReportedByTypeOnly()
    {
        const string token = "ghp_abcdefghijklmnopqrstuvwxyz0123456789";
        Copy("my token is " + token + " keep it safe");
        var secret = Assert.Single(Findings(1));
        Assert.Equal("credential-exposure", secret.GetProperty("family").GetString());
        Assert.Equal("warning", secret.GetProperty("severity").GetString());
        Assert.Equal("GitHub token detected in clipboard", secret.GetProperty("name").GetString());
        Assert.DoesNotContain("ghp_", _guardian.Findings[0]);
        Assert.DoesNotContain("abcdefgh", _guardian.Findings[0]);

        Copy(token); // same value again
        Copy(new string('x', 8193) + " AKIAABCDEFGHIJKLMNOP"); // too long to scan
        Copy("ghp_ZYXWVUTSRQPONMLKJIHGFEDCBA9876543210"); // a new value of the same type
        var all = Findings(2);
        Assert.Equal(2, all.Length);
        Assert.Equal("GitHub token detected in clipboard", all[1].GetProperty("name").GetString());
    }

    public void Dispose()
    {
        _guard.Dispose();
        _guardian.Dispose();
    }
}
