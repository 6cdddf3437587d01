// Stand-in for Unosquare.Labs.EmbedIO: a loopback HTTP server on System.Net.HttpListener that asks its modules in turn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO.Constants;

namespace Unosquare.Labs.EmbedIO
{
    public enum HttpListenerMode
    {
        Microsoft,
    }

    public class WebServerOptions
    {
        public WebServerOptions(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        public HttpListenerMode Mode { get; set; }
    }

    public interface IHttpContext
    {
        HttpListenerRequest Request { get; }

        HttpListenerResponse Response { get; }
    }

    public static class HttpContextExtensions
    {
        /// <summary>
        /// The request's path, unescaped, with its case kept.
        /// </summary>
        public static string RequestPathCaseSensitive(this IHttpContext context)
        {
            return context.Request.Url.LocalPath;
        }

        /// <summary>
        /// The value of the named request header, or null when the request has none.
        /// </summary>
        public static string RequestHeader(this IHttpContext context, string name)
        {
            return context.Request.Headers[name];
        }
    }

    /// <summary>
    /// A module answers requests through the handlers added for a path ("*" for any) and a verb.
    /// A handler returning true ends the request; false lets the next handler or module try.
    /// </summary>
    public abstract class WebModuleBase
    {
        readonly List<(string Path, HttpVerbs Verb, Func<IHttpContext, CancellationToken, Task<bool>> Handler)> handlers = new List<(string, HttpVerbs, Func<IHttpContext, CancellationToken, Task<bool>>)>();

        public abstract string Name { get; }

        public void AddHandler(string path, HttpVerbs verb, Func<IHttpContext, CancellationToken, Task<bool>> handler)
        {
            handlers.Add((path, verb, handler));
        }

        internal async Task<bool> HandleAsync(IHttpContext context, HttpVerbs verb, CancellationToken ct)
        {
            foreach (var entry in handlers)
            {
                if (entry.Verb == verb && (entry.Path == "*" || entry.Path == context.RequestPathCaseSensitive()) && await entry.Handler(context, ct).ConfigureAwait(false))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Listens on the options' URL prefix. Each request goes to the modules in the order they were
    /// registered; one that no module handles gets 404. RunAsync returns when the server is
    /// disposed.
    /// </summary>
    public class WebServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<WebModuleBase> modules = new List<WebModuleBase>();
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public WebServer(WebServerOptions options)
        {
            listener.Prefixes.Add(options.Url);
        }

        public IReadOnlyList<WebModuleBase> Modules => modules;

        public void RegisterModule(WebModuleBase module)
        {
            modules.Add(module);
        }

        public T Module<T>() where T : WebModuleBase
        {
            return modules.OfType<T>().FirstOrDefault();
        }

        public async Task RunAsync()
        {
            if (cancellation.IsCancellationRequested)
            {
                return;
            }
            listener.Start();
            while (true)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (cancellation.IsCancellationRequested)
                {
                    return;
                }
                _ = Task.Run(() => HandleRequestAsync(listenerContext));
            }
        }

        async Task HandleRequestAsync(HttpListenerContext listenerContext)
        {
            var context = new HttpContext(listenerContext);
            try
            {
                HttpVerbs verb;
                bool handled = false;
                if (Enum.TryParse(listenerContext.Request.HttpMethod, true, out verb))
                {
                    foreach (var module in modules)
                    {
                        if (await module.HandleAsync(context, verb, cancellation.Token).ConfigureAwait(false))
                        {
                            handled = true;
                            break;
                        }
                    }
                }
                if (!handled)
                {
                    listenerContext.Response.StatusCode = 404;
                }
            }
            catch (Exception)
            {
                try
                {
                    listenerContext.Response.StatusCode = 500;
                }
                catch (Exception)
                {
                    // The headers were already sent.
                }
            }
            finally
            {
                try
                {
                    listenerContext.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }

        public void Dispose()
        {
            cancellation.Cancel();
            listener.Close();
        }

        class HttpContext : IHttpContext
        {
            public HttpContext(HttpListenerContext context)
            {
                Request = context.Request;
                Response = context.Response;
            }

            public HttpListenerRequest Request { get; private set; }

            public HttpListenerResponse Response { get; private set; }
        }
    }
}
