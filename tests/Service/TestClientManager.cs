/*
 * Acts as the screen side of the service host for tests. Each call that a service would send to a
 * window is recorded in a public list or property, or answered from a settable one. Tests can then
 * run commands and inspect what was opened, closed, shown or printed.
 */
using ERP.Service.Framework;
using System;
using System.Collections.Generic;

namespace ERP.Tests.Service
{
    /// <summary>
    /// The screen half of the services' host, for tests: it records what a screen would show and
    /// answers confirmations with ConfirmAnswer.
    /// </summary>
    public class TestClientManager : ClientManagerBase
    {
        public List<string> Messages { get; } = new List<string>();
        /// <summary>
        /// Windows and dialogs both land in this list, so a test reads the form a command has just
        /// opened with Last().
        /// </summary>
        public List<IServiceBase> OpenedWindows { get; } = new List<IServiceBase>();
        public List<ServiceBase> OpenedPages { get; } = new List<ServiceBase>();
        public List<Guid> ClosedDialogs { get; } = new List<Guid>();
        public List<KeyValuePair<object, PrintingType>> Printed { get; } = new List<KeyValuePair<object, PrintingType>>();
        public bool ConfirmAnswer { get; set; } = true;
        public string FileToOpen { get; set; }
        public string ClipboardText { get; private set; }
        public bool ShutdownCalled { get; private set; }

        /// <summary>
        /// A fixed clock for the test, when set.
        /// </summary>
        public DateTime? Now { get; set; }

        /// <summary>
        /// Both clocks fall back to DateTime.Now on their own reads, so they are only sure to agree
        /// when Now is set.
        /// </summary>
        public override DateTime LocalNow => Now ?? DateTime.Now;

        public override DateTime ServerNow => Now ?? DateTime.Now;

        public override double WindowActualHeight => 800;
        public override double WindowActualWidth => 1200;

        public override void ShowMessage(string message, MessageType messageType = MessageType.Info, bool stayOpen = false, Action action = null, string actionText = null)
        {
            Messages.Add(message);
        }

        /// <summary>
        /// Every confirmation gets ConfirmAnswer whatever the message or title, and that is true
        /// unless a test changes it.
        /// </summary>
        public override bool ShowComfirmation(string message, string title)
        {
            return ConfirmAnswer;
        }

        public override void CloseMessageBox()
        {
        }

        public override void OpenWindow(IServiceBase service, bool dialog)
        {
            OpenedWindows.Add(service);
        }

        public override void OpenPage(ServiceBase service)
        {
            OpenedPages.Add(service);
        }

        public override void CloseDialog(Guid id, object result = null)
        {
            ClosedDialogs.Add(id);
        }

        public override void Print(object item, PrintingType printingType)
        {
            Printed.Add(new KeyValuePair<object, PrintingType>(item, printingType));
        }

        public override void DispatcherInvoke(Action action)
        {
            // The action runs at once on the calling thread, so any screen work a command posts
            // has finished by the time Execute returns.
            action();
        }

        public override string OpenFileDialog(string filter)
        {
            // Returns null until a test sets FileToOpen.
            return FileToOpen;
        }

        public override void CopyText(string text)
        {
            ClipboardText = text;
        }

        public override string GetLocalText(string key)
        {
            // The key comes back unchanged, so any text built through this method shows the key
            // itself.
            return key;
        }

        public override void CheckForUpdate()
        {
        }

        public override void Shutdown()
        {
            ShutdownCalled = true;
        }
    }
}
