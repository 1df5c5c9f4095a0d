// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): Outlook can't run here and
// its interop is not served. Only the members that the add-in and the example call.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlBodyFormat { olFormatPlain = 1, olFormatHTML = 2 }

    public enum OlAttachmentType { olByValue = 1 }

    public class Application
    {
        // The compose window that has the focus, as Outlook keeps it.
        public Inspector Inspector { get; set; }

        public Inspector ActiveInspector() { return Inspector; }
    }

    public class Inspector
    {
        public object CurrentItem { get; set; }
    }

    public class MailItem
    {
        public OlBodyFormat BodyFormat { get; set; } = OlBodyFormat.olFormatHTML;
        public string Body { get; set; } = "";
        public string HTMLBody { get; set; } = "";
        public Attachments Attachments { get; } = new Attachments();
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> items = new List<Attachment>();

        public int Count { get { return items.Count; } }

        // Outlook's collections count from 1.
        public Attachment this[int index] { get { return items[index - 1]; } }

        // The file's bytes are kept, since the caller may delete the file right after.
        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            var path = (string)Source;
            var attachment = new Attachment(Path.GetFileName(path), File.ReadAllBytes(path));
            items.Add(attachment);
            return attachment;
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Attachment
    {
        private readonly byte[] data;

        internal Attachment(string fileName, byte[] data)
        {
            FileName = fileName;
            this.data = data;
        }

        public string FileName { get; }
        public int Size { get { return data.Length; } }

        public void SaveAsFile(string Path) { File.WriteAllBytes(Path, data); }
    }
}
