// Plays Outlook's part for the add-in: one new mail in a compose window, the add-in loaded as
// Outlook's loader does, and the buttons of the ribbon it gives.
// Arguments: --plain for a plain-text mail, then the files to attach.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn2;

namespace Example
{
    public class ComposeWindow : Form
    {
        private readonly MailItem mail;
        private readonly TextBox body = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private readonly ListBox attachments = new ListBox { Dock = DockStyle.Bottom, Height = 80 };

        [STAThread]
        public static void Main(string[] args)
        {
            var mail = new MailItem();
            if (args.Contains("--plain"))
                mail.BodyFormat = OlBodyFormat.olFormatPlain;
            // Every argument but --plain is a file, wherever --plain stands; each is attached by
            // value under its own name, its path made absolute against the current directory.
            foreach (var file in args.Where(a => a != "--plain"))
                mail.Attachments.Add(Path.GetFullPath(file), OlAttachmentType.olByValue, 1, Path.GetFileName(file));
            var outlook = new Microsoft.Office.Interop.Outlook.Application { Inspector = new Inspector { CurrentItem = mail } };
            System.Windows.Forms.Application.Run(new ComposeWindow(outlook, mail));
        }

        public ComposeWindow(Microsoft.Office.Interop.Outlook.Application outlook, MailItem mail)
        {
            this.mail = mail;
            Text = "Nuovo messaggio";
            ClientSize = new System.Drawing.Size(640, 420);

            // Outlook's loader: the add-in gets the Application, then is asked for its ribbon.
            var ribbon = new ThisAddIn(outlook).RequestRibbon();
            // The namespace is taken from the root, so the group and button lookups follow
            // whatever namespace the add-in's XML declares.
            var customUI = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Outlook.Mail.Compose")).Root;
            // onLoad runs once, before any getVisible is asked.
            Call(ribbon, (string)customUI.Attribute("onLoad"), new RibbonUI());

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            foreach (var group in customUI.Descendants(customUI.Name.Namespace + "group"))
            {
                // getVisible is asked only here, so a group hidden now stays hidden. A group with
                // no getVisible throws, as GetMethod is then given null.
                if (!(bool)Call(ribbon, (string)group.Attribute("getVisible"), new RibbonControl((string)group.Attribute("id"))))
                    continue;
                bar.Controls.Add(new Label { Text = (string)group.Attribute("label"), AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
                foreach (var element in group.Elements(customUI.Name.Namespace + "button"))
                {
                    var button = new Button { Text = (string)element.Attribute("label"), AutoSize = true };
                    var control = new RibbonControl((string)element.Attribute("id"));
                    string onAction = (string)element.Attribute("onAction");
                    button.Click += (s, e) => Call(ribbon, onAction, control);
                    bar.Controls.Add(button);
                }
            }

            // What is typed goes into the mail; what the add-in changes in the mail is shown anew.
            body.TextChanged += (s, e) =>
            {
                if (mail.BodyFormat == OlBodyFormat.olFormatHTML) mail.HTMLBody = body.Text;
                else mail.Body = body.Text;
            };
            // The Fill text box is added first so it is docked last and takes only the room the
            // list and the bar leave.
            Controls.Add(body);
            Controls.Add(attachments);
            Controls.Add(bar);
            // A Forms timer ticks on the UI thread, so ShowMail can touch the controls; what the
            // add-in changes shows within half a second.
            var timer = new Timer { Interval = 500, Enabled = true };
            timer.Tick += (s, e) => ShowMail();
            ShowMail();
        }

        private void ShowMail()
        {
            string text = mail.BodyFormat == OlBodyFormat.olFormatHTML ? mail.HTMLBody : mail.Body;
            // Compared first so an unchanged tick neither moves the caret nor fires TextChanged.
            if (body.Text != text)
                body.Text = text;
            if (attachments.Items.Count == mail.Attachments.Count)
                return;
            attachments.Items.Clear();
            foreach (Attachment attachment in mail.Attachments)
                attachments.Items.Add($"{attachment.FileName} ({attachment.Size} B)");
        }

        // Office calls a ribbon's callbacks by the names its XML gives.
        private static object Call(object ribbon, string name, object argument)
        {
            // Only public methods are found; an unknown name gives null and throws here, and an
            // overloaded one throws AmbiguousMatchException.
            return ribbon.GetType().GetMethod(name).Invoke(ribbon, new[] { argument });
        }

        private class RibbonUI : IRibbonUI
        {
        }

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }

            public string Id { get; }
        }
    }
}
