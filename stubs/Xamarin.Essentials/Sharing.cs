// Stand-in for Xamarin.Essentials Browser, Email, Share and Clipboard: what they are asked is printed to the screen's log.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            StandIn.Host.Print($"browser opened ({launchMode}): {uri}");
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; }
    }

    public static class Email
    {
        public static Task ComposeAsync(string subject, string body, params string[] to) =>
            ComposeAsync(new EmailMessage { Subject = subject, Body = body, To = to.ToList() });

        public static Task ComposeAsync(EmailMessage message)
        {
            StandIn.Host.Print($"email composed to {string.Join(", ", message.To ?? new List<string>())}: {message.Subject} {message.Body}");
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Text { get; set; }
        public string Uri { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            StandIn.Host.Print($"shared: {request.Text} {request.Uri}");
            return Task.CompletedTask;
        }
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text)
        {
            StandIn.Host.Print($"clipboard set: {text}");
            return Task.CompletedTask;
        }
    }
}
