/*
 * Holds the display logic for the login and registration panel and a byte-rate limiter for
 * downloads. RegistrationForm switches one StackPanel between modes through named child elements,
 * shows the server's registration status and checks input locally. DownloadBudget is a token
 * bucket that callers await before moving each chunk of bytes, and its rate can change while
 * transfers run.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Interop;

namespace Obrevel {
public static class RegistrationForm {
    /// <summary>
    /// Finds children by x:Name, so the panel must contain all six named elements or the casts
    /// fail; the confirmation row shows, and the password-change button hides, only in registration
    /// mode.
    /// </summary>
    public static void SetMode(StackPanel form, bool registration) {
        ((TextBlock)form.FindName("AuthTitle")).Text = registration ? "加入小新公测" : "登录 蜡笔小新VPN";
        ((TextBlock)form.FindName("AuthHint")).Text = registration
            ? "公测账号注册后即可使用 VPN。账号 3–64 位，密码 8–128 位，无需验证码。"
            : "登录已有账号，或注册公测账号";
        ((StackPanel)form.FindName("ConfirmRow")).Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
        ((Button)form.FindName("SubmitLogin")).Content = registration ? "注册并登录" : "登录";
        ((Button)form.FindName("ToggleRegistration")).Content = registration ? "返回登录" : "注册公测账号";
        ((Button)form.FindName("ChangePassword")).Visibility = registration ? Visibility.Collapsed : Visibility.Visible;
    }

    public static void ApplyStatus(StackPanel form, RegistrationStatus status) {
        ((TextBlock)form.FindName("AuthHint")).Text = status == null
            ? "暂未获取到公测名额，可重试注册或返回登录。注册结果以服务器为准。"
            : status.Message;
        var submit = (Button)form.FindName("SubmitLogin");
        // A null status means none was fetched, so the button stays enabled for a retry; otherwise
        // status.Full picks which disabled label to show.
        submit.IsEnabled = status == null || status.Enabled;
        submit.Content = status == null || status.Enabled
            ? "注册并登录"
            : (status.Full ? "本批名额已满" : "公测注册已暂停");
    }

    /// <summary>
    /// Returns null when the input is acceptable, else the first message to show. The username is
    /// trimmed only for this check, and the password is measured as typed, so 7 characters fails
    /// and 128 passes.
    /// </summary>
    public static string Validate(string username, string password, string confirmation) {
        if (!Regex.IsMatch((username ?? "").Trim(), @"\A[a-zA-Z0-9_.@-]{3,64}\z"))
            return "账号须为 3–64 位字母、数字或 _ . @ -。";
        if (password == null || password.Length < 8 || password.Length > 128)
            return "密码须为 8–128 个字符。";
        if (password != confirmation)
            return "两次输入的密码须一致。";
        return null;
    }
}

public sealed class DownloadBudget {
    readonly SemaphoreSlim queue = new SemaphoreSlim(1, 1);
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Bytes per second (1 Mbps = 125000); 0 means no limit.
    /// </summary>
    double rate;
    double credit;
    double last;
    int revision, seen;
    public double Mbps { get { return Interlocked.CompareExchange(ref rate, 0, 0) / 125000d; } }

    public void SetMbps(double value) {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d || value > 10000d) throw new ArgumentException("Invalid download limit");
        Interlocked.Exchange(ref rate, value * 125000d);
        Interlocked.Increment(ref revision);
    }

    public async Task Take(int count, CancellationToken token) {
        // Only one Take runs at a time, so credit, last and seen change only under this semaphore,
        // while rate and revision use Interlocked because SetMbps takes no lock.
        await queue.WaitAsync(token);
        try {
            while (true) {
                token.ThrowIfCancellationRequested();
                var now = clock.Elapsed.TotalSeconds;
                var cap = Interlocked.CompareExchange(ref rate, 0, 0);
                // After a rate change, saved credit is dropped so a burst earned under the old
                // rate is not spent.
                if (seen != revision) { credit = 0; last = now; seen = revision; }
                if (cap == 0) { last = now; return; }
                // Credit grows by elapsed seconds times rate, capped at the largest of 64 KiB, 50
                // ms of rate, or count, so one request above the cap can still pass; at 1,000,000
                // B/s the cap is 65536.
                credit = Math.Min(Math.Max(Math.Max(65536, cap * .05), count), credit + Math.Max(0, now - last) * cap);
                last = now;
                if (credit >= count) { credit -= count; return; }
                // Waits for the missing bytes, clamped to 1–100 ms, then rechecks: 16384 bytes
                // from zero credit at 1,000,000 B/s waits ceil(16.384) = 17 ms.
                await Task.Delay(Math.Max(1, Math.Min(100, (int)Math.Ceiling((count - credit) * 1000d / cap))), token);
            }
        } finally { queue.Release(); }
    }
}
}
