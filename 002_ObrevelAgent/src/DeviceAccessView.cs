/*
 * Builds a panel that hands the user a connection profile for another device, in two modes chosen
 * by a bool: false for the Shadowrocket (iOS) tab, true for Clash. The layout comes from an
 * embedded XAML resource, and every control is looked up by name. Load asks the injected provider
 * for the current mode's profile, validates its links, caches it per mode and passes it to Render,
 * which draws the QR code and shows the ready state. Select resets the panel and restores a cached
 * profile. The busy flag blocks changes during a fetch, and closed stops UI updates once Dispose
 * has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using QRCoder;

namespace Obrevel
{
    public sealed class DeviceAccessView : IDisposable
    {
        public readonly StackPanel View;
        private readonly Func<bool, Task<ShadowrocketProfile>> fetch;
        /// <summary>
        /// Holds at most two entries, keyed by mode, so a tab switch can redisplay an earlier
        /// profile without calling fetch again.
        /// </summary>
        private readonly Dictionary<bool, ShadowrocketProfile> cache = new Dictionary<bool, ShadowrocketProfile>();
        private bool clash;
        private bool busy;
        private bool closed;
        /// <summary>
        /// The profile on screen. It is null after Select until Render runs, and every copy or
        /// import action does nothing while it is null.
        /// </summary>
        private ShadowrocketProfile current;

        public DeviceAccessView(string username, Func<bool, Task<ShadowrocketProfile>> provider)
        {
            fetch = provider;
            // The root element of the resource must be a StackPanel, or the cast throws.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obrevel.DeviceAccess.xaml"))
            {
                View = (StackPanel)XamlReader.Load(stream);
            }
            Get<TextBlock>("DeviceAccount").Text = "账号 " + username + "  ·  一份配置，一台授权设备";
            Get<Button>("IosTab").Click += (s, e) => Select(false);
            Get<Button>("ClashTab").Click += (s, e) => Select(true);
            Get<Button>("GenerateQr").Click += async (s, e) => await Load();
            Get<Button>("CopySubscription").Click += (s, e) => Copy(Subscription(current, clash), "订阅链接已复制，在目标设备的订阅页面导入即可。");
            Get<Button>("CopyDevicePage").Click += (s, e) => Copy(current == null ? null : current.ConnectUrl, "配置页面已复制，发送到你的另一台设备后打开。");
            Get<Button>("QrPrimaryAction").Click += (s, e) =>
            {
                if (current == null) return;
                if (!clash)
                {
                    Copy(current.ConnectUrl, "一键配置链接已复制，在 iPhone 上打开后导入订阅。");
                    return;
                }
                try
                {
                    if (!current.ImportUri.StartsWith("clash://install-config?url=", StringComparison.Ordinal))
                    {
                        throw new InvalidDataException();
                    }
                    Process.Start(new ProcessStartInfo(current.ImportUri) { UseShellExecute = true });
                    Feedback("已请求打开 Clash Verge，请在该软件中确认导入。", false);
                }
                catch
                {
                    Feedback("未找到 Clash 导入入口，请复制订阅链接后手动导入。", true);
                }
            };
            Select(false);
        }

        public static string Subscription(ShadowrocketProfile profile, bool isClash)
        {
            if (profile == null)
            {
                return null;
            }
            var source = isClash ? profile.Uri : profile.ConnectUrl;
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != "https" || !String.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InvalidDataException("Invalid configuration link");
            }
            if (isClash)
            {
                return source;
            }
            if (!Regex.IsMatch(uri.AbsolutePath, "^/connect/[A-Za-z0-9_-]{43}$"))
            {
                throw new InvalidDataException("Invalid import page");
            }
            return new UriBuilder(uri) { Path = uri.AbsolutePath.Replace("/connect/", "/subscription/") }.Uri.AbsoluteUri;
        }

        private T Get<T>(string name) where T : FrameworkElement
        {
            return (T)View.FindName(name);
        }

        /// <summary>
        /// Ignored while busy or closed. It first resets every label and the QR area to the
        /// not-yet-fetched state, so a cached profile for the new mode, rendered last, overrides
        /// that reset.
        /// </summary>
        private void Select(bool value)
        {
            if (busy || closed) return;
            clash = value;
            current = null;
            Get<TextBlock>("QrStatus").Foreground = Color("#A0835F");
            Get<Button>("IosTab").Background = Color(clash ? "#FFFCF5" : "#FFEBCE");
            Get<Button>("ClashTab").Background = Color(clash ? "#FFEBCE" : "#FFFCF5");
            Get<Button>("IosTab").BorderBrush = Color(clash ? "#EEDFCB" : "#E5B87E");
            Get<Button>("ClashTab").BorderBrush = Color(clash ? "#E5B87E" : "#EEDFCB");
            Get<TextBlock>("QrTitle").Text = clash ? "订阅二维码" : "扫码添加节点";
            Get<TextBlock>("QrStepHeading").Text = clash ? "02  导入订阅" : "02  扫码接入";
            Get<TextBlock>("QrStepOne").Text = clash ? "在电脑上打开 Clash Verge Rev" : "在手机上打开 Shadowrocket";
            Get<TextBlock>("QrStepTwo").Text = clash ? "一键导入，或在订阅页面粘贴链接" : "使用扫一扫添加节点，确认后连接";
            Get<TextBlock>("QrHelp").Text = clash ? "本机可一键导入；其他电脑可以复制订阅链接。" : "扫码添加单个节点；使用下方一键配置链接可导入订阅。";
            Get<Button>("QrPrimaryAction").Content = clash ? "一键导入 Clash" : "复制一键配置链接";
            Get<Image>("DeviceQrImage").Visibility = Visibility.Collapsed;
            Get<StackPanel>("QrPlaceholder").Visibility = Visibility.Visible;
            Get<TextBlock>("QrPlaceholderText").Text = "获取配置后显示二维码";
            Get<TextBlock>("QrStatus").Text = "尚未生成";
            Get<Grid>("QrActions").Visibility = Visibility.Collapsed;
            Get<Button>("CopyDevicePage").Visibility = Visibility.Collapsed;
            Get<Button>("GenerateQr").Visibility = Visibility.Visible;
            Get<Button>("GenerateQr").Content = "领取我的接入配置";
            Feedback("获取配置会使用一个设备名额，重复获取不会新增。", false);
            if (cache.TryGetValue(clash, out var profile)) Render(profile);
        }

        /// <summary>
        /// The busy flag and the disabled buttons keep a second fetch from starting until the
        /// finally block clears them.
        /// </summary>
        public async Task Load()
        {
            if (busy || closed) return;
            busy = true;
            SetEnabled(false);
            Get<TextBlock>("QrPlaceholderText").Text = "小新正在准备配置…";
            var loading = Get<ProgressBar>("QrLoading");
            loading.Visibility = Visibility.Visible;
            Get<Button>("GenerateQr").Content = "正在获取…";
            Get<TextBlock>("QrStatus").Text = "准备中";
            try
            {
                var profile = await fetch(clash);
                // If the view was disposed during the await, stop here. The finally block still
                // clears busy but leaves the controls alone.
                if (closed) return;
                // Called only to validate the links, and its result is discarded. It returns null
                // for a null profile, which the next check then rejects.
                Subscription(profile, clash);
                if (profile == null || String.IsNullOrEmpty(profile.Uri)
                    || (!clash && !profile.Uri.StartsWith("hysteria2://", StringComparison.Ordinal)))
                {
                    throw new InvalidDataException();
                }
                cache[clash] = profile;
                Render(profile);
            }
            catch (Exception ex)
            {
                if (!closed)
                {
                    Get<TextBlock>("QrStatus").Text = "获取失败";
                    Get<TextBlock>("QrPlaceholderText").Text = "暂时没有可用配置";
                    Get<Button>("GenerateQr").Content = "重新获取";
                    // Service errors show their own message; any other failure gets a generic
                    // retry text.
                    Feedback(ex is ApiError ? ex.Message : "配置获取失败，请稍后重试。", true);
                }
            }
            finally
            {
                busy = false;
                if (!closed)
                {
                    SetEnabled(true);
                    loading.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void SetEnabled(bool enabled)
        {
            // Only the tabs and the fetch button are toggled; the copy buttons stay usable.
            foreach (var name in new[] { "IosTab", "ClashTab", "GenerateQr" }) Get<Button>(name).IsEnabled = enabled;
        }

        private void Feedback(string text, bool error)
        {
            Get<TextBlock>("QrFeedback").Text = text;
            Get<TextBlock>("QrFeedback").Foreground = Color(error ? "#B96E55" : "#A0835F");
            Get<Border>("QrFeedbackBox").Background = Color(error ? "#FCE9E0" : "#FFF0D8");
        }

        /// <summary>
        /// The QR code encodes profile.Uri, not the subscription link, at error correction level M
        /// with 6 pixels per module. Render leaves clash unchanged, so the device-page button
        /// follows the tab already selected.
        /// </summary>
        public void Render(ShadowrocketProfile profile)
        {
            current = profile;
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(profile.Uri, QRCodeGenerator.ECCLevel.M))
            using (var png = new PngByteQRCode(data))
            using (var stream = new MemoryStream(png.GetGraphic(6)))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the image no longer needs the
                // MemoryStream once the using block disposes it. Freeze then makes the bitmap
                // immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                Get<Image>("DeviceQrImage").Source = image;
                RenderOptions.SetBitmapScalingMode(Get<Image>("DeviceQrImage"), BitmapScalingMode.NearestNeighbor);
            }
            Get<Image>("DeviceQrImage").Visibility = Visibility.Visible;
            Get<StackPanel>("QrPlaceholder").Visibility = Visibility.Collapsed;
            Get<TextBlock>("QrStatus").Text = "✓ 配置已就绪";
            Get<TextBlock>("QrStatus").Foreground = Color("#7E9D73");
            Get<Button>("GenerateQr").Visibility = Visibility.Collapsed;
            Get<Grid>("QrActions").Visibility = Visibility.Visible;
            Get<Button>("CopyDevicePage").Visibility = clash ? Visibility.Visible : Visibility.Collapsed;
            Feedback("配置已就绪。再次获取沿用此设备授权，不会使旧配置失效。", false);
        }

        private void Copy(string value, string message)
        {
            // Null or empty values are ignored without any feedback.
            if (String.IsNullOrEmpty(value)) return;
            try
            {
                // SetText can throw when another process holds the clipboard, and the catch asks
                // the user to retry.
                Clipboard.SetText(value);
                Feedback("✓ " + message, false);
            }
            catch
            {
                Feedback("剪贴板暂时不可用，请再点一次。", true);
            }
        }

        public void Dispose()
        {
            // Set first, so a Load still awaiting its fetch skips all UI updates when it resumes.
            closed = true;
            cache.Clear();
            current = null;
            Get<Image>("DeviceQrImage").Source = null;
        }

        private static Brush Color(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
