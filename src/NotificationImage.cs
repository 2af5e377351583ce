/*
 * Shows a remote PNG in a WPF Image, but only when Url matches a fixed /media/events/ pattern, and
 * only from the configured web panel. A Url change and the Loaded event both call Load. Load
 * cancels any earlier fetch and hides the control. It then downloads at most 5 MiB, decodes the
 * image at 640 pixels wide and shows it only if no newer request has started. Unloading cancels
 * the fetch in flight, and any failure leaves the control collapsed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EvnoRex;

// WPF media loader that accepts only the launcher's fixed event-image path.
public class NotificationImage : Image
{
    /// <summary>
    /// Shared by every instance. Redirects are not followed, so a 3xx answer fails
    /// EnsureSuccessStatusCode and the image stays hidden. Each request gives up after 10 seconds.
    /// </summary>
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Token source of the latest Load call. Replacing it on each call lets the reference check
    /// before display drop results from superseded calls.
    /// </summary>
    private CancellationTokenSource? pending;
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(NotificationImage), new PropertyMetadata(null, Changed));
    public string? Url { get => (string?)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }

    public NotificationImage()
    {
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) => Load();
        Unloaded += (_, _) => pending?.Cancel();
    }
    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e) => ((NotificationImage)sender).Load();
    private async void Load()
    {
        pending?.Cancel();
        var request = pending = new();
        Source = null;
        Visibility = Visibility.Collapsed;
        // The pattern is checked before any network work. For example, /media/events/ followed by
        // 32 lowercase hex digits and .png passes, while uppercase hex or an extra path segment
        // does not.
        if (string.IsNullOrEmpty(Url) || !Regex.IsMatch(Url, "^/media/events/[a-f0-9]{32}\\.png$")) return;
        try
        {
            var baseUrl = new Uri(RemoteConfigService.Current.Config.WebPanelUrl.TrimEnd('/') + "/", UriKind.Absolute);
            if (baseUrl.Scheme is not ("http" or "https")) return;
            using var response = await http.GetAsync(new Uri(baseUrl, Url.TrimStart('/')), HttpCompletionOption.ResponseHeadersRead, request.Token);
            response.EnsureSuccessStatusCode();
            // Content-Length is checked up front, but the copy loop below enforces the same 5 MiB
            // cap when the header is absent or understated.
            if (response.Content.Headers.ContentLength > 5 * 1024 * 1024) return;
            using var input = await response.Content.ReadAsStreamAsync(request.Token);
            using var output = new MemoryStream();
            byte[] buffer = new byte[16 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, request.Token)) > 0)
            {
                if (output.Length + read > 5 * 1024 * 1024) return;
                output.Write(buffer, 0, read);
            }
            request.Token.ThrowIfCancellationRequested();
            output.Position = 0;
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
            // With OnLoad caching, EndInit reads the whole stream, so disposing the MemoryStream
            // afterwards does not affect the bitmap. DecodePixelWidth 640 bounds the decoded size.
            image.DecodePixelWidth = 640; image.StreamSource = output; image.EndInit(); image.Freeze();
            // A newer Load may have started during the awaits, so only the latest request may set
            // Source.
            if (!ReferenceEquals(request, pending)) return;
            Source = image; Visibility = Visibility.Visible;
        }
        catch (Exception) { }
    }
}
