/*
 * Plain record for one listed message: its subject, its UID, a 0/1 read marker, a running list
 * index and its folder name.
 */
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace testnetcore
{
    public class Mails
    {
        public string Title { get; set; }
        public UniqueId uid { get; set; }
        public int seen { get; set; }
        public int indexofmail { get; set; }
        public string FolderName { get; set; }
    }
}
