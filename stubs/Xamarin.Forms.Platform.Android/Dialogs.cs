// Stand-in for the Android platform's alert dialogs (Page.DisplayAlert, DisplayPromptAsync, DisplayActionSheet, and
// Android's own AlertDialog): headless, each dialog is printed to the console and stays open until Answer is called,
// as the user's tap.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>The dialogs that are open, oldest first; the last is the one on top.</summary>
    public static class Dialogs
    {
        static readonly List<PendingDialog> pending = new List<PendingDialog>();
        static readonly object subscriber = new object();

        /// <summary>Raised when a dialog opens (on the main thread).</summary>
        public static event Action<PendingDialog> Opened;

        public static IReadOnlyList<PendingDialog> Pending
        {
            get
            {
                lock (pending)
                    return pending.ToArray();
            }
        }

        /// <summary>Taps <paramref name="button"/> on the dialog on top; a prompt takes <paramref name="text"/> as what was typed.</summary>
        public static void Answer(string button, string text = null)
        {
            var top = Pending.LastOrDefault() ?? throw new InvalidOperationException("No dialog is open.");
            top.Answer(button, text);
        }

        /// <summary>Answers the page messages that ask for a dialog, and lists the Android dialogs shown, as the Android platform does (once, however many activities load).</summary>
        internal static void Subscribe()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) =>
                Open(new PendingDialog("Alert", args.Title, args.Message, new[] { args.Accept, args.Cancel },
                    (button, text) => args.SetResult(args.Accept != null && button == args.Accept))));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, args) =>
                Open(new PendingDialog("Prompt", args.Title, args.Message, new[] { args.Accept, args.Cancel },
                    (button, text) => args.SetResult(button == args.Accept ? text ?? args.InitialValue ?? string.Empty : null))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) =>
                Open(new PendingDialog("ActionSheet", args.Title, null, (args.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { args.Destruction, args.Cancel }),
                    (button, text) => args.SetResult(button))));
            global::Android.App.Dialog.Shown -= OnAndroidDialogShown;
            global::Android.App.Dialog.Shown += OnAndroidDialogShown;
        }

        static void OnAndroidDialogShown(global::Android.App.Dialog dialog)
        {
            if (dialog is global::Android.App.AlertDialog alert)
                Open(new PendingDialog("Alert", alert.Title, alert.Message, new[] { alert.PositiveButton }, (button, text) => alert.ClickPositive()));
        }

        static void Open(PendingDialog dialog)
        {
            lock (pending)
                pending.Add(dialog);
            Console.WriteLine(dialog);
            Opened?.Invoke(dialog);
        }

        internal static bool Close(PendingDialog dialog)
        {
            lock (pending)
                return pending.Remove(dialog);
        }
    }

    /// <summary>One open dialog: its kind (Alert, Prompt, ActionSheet), texts and buttons.</summary>
    public sealed class PendingDialog
    {
        readonly Action<string, string> answer;

        internal PendingDialog(string kind, string title, string message, IEnumerable<string> buttons, Action<string, string> answer)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToArray();
            this.answer = answer;
        }

        public string Kind { get; }

        public string Title { get; }

        public string Message { get; }

        public IReadOnlyList<string> Buttons { get; }

        /// <summary>Taps <paramref name="button"/> (one of Buttons); a prompt takes <paramref name="text"/> as what was typed.</summary>
        public void Answer(string button, string text = null)
        {
            if (!Buttons.Contains(button))
                throw new ArgumentException($"The dialog has no button '{button}'; it has: {string.Join(", ", Buttons)}.", nameof(button));
            if (Dialogs.Close(this))
                answer(button, text);
        }

        public override string ToString() => $"{Kind}: {Title} | {Message} | {string.Join(", ", Buttons)}";
    }
}
