// Stand-in for Acr.UserDialogs: alerts, confirms, action sheets and prompts go to the host's dialog presenter (printed, answered from the queue, else cancelled); loading and progress print a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIn;

namespace Acr.UserDialogs
{
    public enum InputType
    {
        Default,
        Email,
        EmailAddress,
        Number,
        NumericPassword,
        Password
    }

    public enum MaskType
    {
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action = null, string imagePath = null)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; set; }
        public Action Action { get; set; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; set; }
        public IList<ActionSheetOption> Options { get; set; } = new List<ActionSheetOption>();
        public ActionSheetOption Cancel { get; set; }
    }

    public class PromptTextChangedArgs
    {
        public string Value { get; set; }
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Text { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public InputType InputType { get; set; }
        public Action<PromptTextChangedArgs> OnTextChanged { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public bool IsDeterministic { get; set; }
        public bool AutoShow { get; set; } = true;
    }

    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
    }

    class ProgressDialog : IProgressDialog
    {
        public int PercentComplete { get; set; }

        public void Dispose()
        {
        }
    }

    sealed class NoDialog : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class UserDialogsImpl
    {
        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            Host.Ask("alert", title, message, okText ?? "Ok");
            return new NoDialog();
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            Alert(message, title, okText);
            return Task.CompletedTask;
        }

        /// <summary>OK when answered by the OK text or "ok".</summary>
        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            okText ??= "Ok";
            var answer = Host.Ask("confirm", title, message, okText, cancelText ?? "Cancel");
            return Task.FromResult(answer != null && (answer == okText || answer.Equals("ok", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Returns the button answered; cancel when the answer names none.</summary>
        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var choices = (buttons ?? new string[0]).Append(destructive).Append(cancel).Where(c => c != null).ToArray();
            var answer = Host.Ask("action sheet", title, null, choices);
            return Task.FromResult(choices.Contains(answer) ? answer : cancel);
        }

        /// <summary>Runs the action of the option answered; the cancel option's when the answer names none.</summary>
        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            var options = config.Options.Append(config.Cancel).Where(o => o != null).ToList();
            var answer = Host.Ask("action sheet", config.Title, null, options.Select(o => o.Text).ToArray());
            var chosen = options.FirstOrDefault(o => o.Text == answer) ?? config.Cancel;
            chosen?.Action?.Invoke();
            return new NoDialog();
        }

        /// <summary>An answer is typed into the field (through OnTextChanged) and OK pressed; none cancels.</summary>
        public Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null)
        {
            var message = config.Message + (string.IsNullOrEmpty(config.Text) ? "" : $" [{config.Text}]");
            var answer = Host.Ask("prompt", config.Title, message, config.OkText, config.CancelText);
            if (answer == null)
                return Task.FromResult(new PromptResult(false, config.Text ?? ""));
            var args = new PromptTextChangedArgs { Value = answer };
            config.OnTextChanged?.Invoke(args);
            return Task.FromResult(new PromptResult(true, args.Value));
        }

        public Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null) =>
            PromptAsync(new PromptConfig { Message = message, Title = title, OkText = okText ?? "Ok", CancelText = cancelText ?? "Cancel", InputType = inputType }, cancelToken);

        public IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool autoHide = true, MaskType? maskType = null)
        {
            Host.Print($"loading: {title}");
            return new ProgressDialog();
        }

        public IProgressDialog Progress(ProgressDialogConfig config)
        {
            if (config.AutoShow)
                Host.Print($"progress: {config.Title}");
            return new ProgressDialog();
        }
    }

    public static class UserDialogs
    {
        public static UserDialogsImpl Instance { get; } = new UserDialogsImpl();

        public static void Init(Android.App.Activity activity)
        {
        }
    }
}
