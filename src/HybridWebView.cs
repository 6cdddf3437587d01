using System;
using System.Windows.Input;
using Xamarin.Forms;
using XLabs.Ioc;
using XLabs.Serialization;

namespace ValroVan
{
    /// <summary>
    /// A web view whose page calls the app through the JavaScript bridge (JSON-RPC calls as
    /// strings) and which the app drives through events that its renderer handles.
    /// </summary>
    public class HybridWebView : View
    {
        public class LoadContentEventArgs : EventArgs
        {
            public string Content { get; set; }
            public string BaseUri { get; set; }
        }

        protected readonly IJsonSerializer jsonSerializer = Resolver.Resolve<IJsonSerializer>();

        Action<string> registeredAction;

        public event EventHandler<LoadContentEventArgs> OnLoadContent;
        public event EventHandler<string> OnLoadContentFrom;
        public event EventHandler<string> OnInjectJavaScript;
        public event EventHandler ShouldReload;

        public string InitialUrl { get; set; }
        public string BasicAuthUser { get; set; }
        public string BasicAuthPassword { get; set; }
        public ICommand StartedLoadingCommand { get; set; }
        public ICommand FinishedLoadingCommand { get; set; }

        /// <summary>
        /// Sets the handler of the calls that the page sends through the bridge.
        /// </summary>
        public void RegisterAction(Action<string> action)
        {
            registeredAction = action;
        }

        public void InvokeAction(string data)
        {
            registeredAction?.Invoke(data);
        }

        /// <summary>
        /// Called by the renderer when its native web view goes away.
        /// </summary>
        public void Cleanup()
        {
            registeredAction = null;
        }

        public virtual void LoadContentFrom(string uri)
        {
            OnLoadContentFrom?.Invoke(this, uri);
        }

        public void LoadContent(string content, string baseUri = null)
        {
            OnLoadContent?.Invoke(this, new LoadContentEventArgs { Content = content, BaseUri = baseUri });
        }

        public void ExecuteJavaScript(string script)
        {
            OnInjectJavaScript?.Invoke(this, script);
        }

        public void Reload()
        {
            ShouldReload?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnNativeWebViewCrashed(string lastUrl)
        {
        }
    }
}
