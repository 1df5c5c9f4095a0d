/*
 * Turns one attachment's name and byte count into the "name (size);" text used in attachment
 * lists.
 */
namespace OutlookAddIn2
{
    public class MailAttachItem
    {
        public string Name { get; set; }
        public string Size { get; set; }
        public MailAttachItem(string name, long size)
        {
            Name = name;
            Size = FormatSize(size);
        }

        public string FullString()
        {
            return Name + " (" + Size + ");";
        }

        private string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 while the value is at least 1024, stopping at TB; 1536 bytes gives
            // "1.5 KB", while 1000 stays "1000 B".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
