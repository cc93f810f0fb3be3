/*
 * Runs the built console program as a child process, types menu answers into its standard input,
 * and checks both the printed text and the mailbox read back over IMAP. The constructor resets the
 * shared mailbox before each test, so every test starts with the same three messages. Run owns one
 * process: it queues input, collects output on a background thread, and WaitForMenu lets a test
 * pause until the program is waiting, change the mailbox from outside, then type more. Connect and
 * OnServer use their own short connections, separate from the program's.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Xunit;

namespace testnetcore.Tests
{
    // Drives the built program as a user does, against the Dovecot started by stubs/imap-server.sh.
    // All tests share one mailbox, so they stay in this one class and run one after another.
    public class MenuTests
    {
        /// <summary>
        /// WaitForMenu and the refresh test count how often this text has been printed.
        /// </summary>
        const string Menu = "R. Odśwież listę";

        public MenuTests() // every test starts from: INBOX "Pierwsza" (read), "Druga"; subscribed INBOX/Sub "W podfolderze"
        {
            using (ImapClient Client = Connect())
            {
                // Sub is created only when missing, so later tests reuse the same subfolder.
                IMailFolder sub = Client.Inbox.GetSubfolders(false).FirstOrDefault(f => f.Name == "Sub") ?? Client.Inbox.Create("Sub", true);
                sub.Subscribe();
                foreach (IMailFolder folder in new[] { Client.Inbox, sub })
                {
                    folder.Open(FolderAccess.ReadWrite);
                    // Every message is flagged Deleted and then expunged, which empties the folder
                    // before the fixed messages are added again.
                    folder.AddFlags(folder.Search(SearchQuery.All), MessageFlags.Deleted, true);
                    folder.Expunge();
                }
                // Appended in this order, so OnServer returns Pierwsza before Druga.
                Append(Client.Inbox, "Pierwsza", MessageFlags.Seen);
                Append(Client.Inbox, "Druga", MessageFlags.None);
                Append(sub, "W podfolderze", MessageFlags.None);
            }
        }

        static ImapClient Connect()
        {
            ImapClient Client = new ImapClient();
            Client.Connect("localhost", 993, MailKit.Security.SecureSocketOptions.SslOnConnect);
            Client.Authenticate("user", "<password>");
            return Client;
        }

        static void Append(IMailFolder folder, string subject, MessageFlags flags)
        {
            MimeMessage message = new MimeMessage();
            message.From.Add(new MailboxAddress("Nadawca", "nadawca@mailbox.example"));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = "Treść" };
            folder.Append(message, flags);
        }

        // "subject flags" of each message in the folder, as the server holds them
        static string[] OnServer(string folderName)
        {
            using (ImapClient Client = Connect())
            {
                IMailFolder folder = Client.GetFolder(folderName);
                folder.Open(FolderAccess.ReadOnly);
                // Fetch(0, -1) reads every message in sequence order, and each flags value is
                // turned into text with ToString. A read message gives "Pierwsza Seen" and an
                // untouched one gives "Druga None".
                return folder.Fetch(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.Flags)
                    .Select(m => m.Envelope.Subject + " " + m.Flags).ToArray();
            }
        }

        sealed class Run
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();

            /// <summary>
            /// All given lines are written at once. The program reads each one as it reaches the
            /// next prompt.
            /// </summary>
            public Run(params string[] input)
            {
                // Starts the program's assembly through the dotnet host. Output is read as UTF-8
                // so the Polish texts compare equal.
                ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(Mails).Assembly.Location)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                process = Process.Start(start);
                // Output lines arrive on another thread, so every read and write of the builder
                // takes its lock.
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                Type(input);
            }

            public string Output { get { lock (output) return output.ToString(); } }

            public void Type(params string[] input)
            {
                foreach (string line in input)
                    process.StandardInput.WriteLine(line);
                // Flushing makes the lines reach the program now, not only when the stream closes.
                process.StandardInput.Flush();
            }

            // waits until the menu has been printed so often, the program then waits for input
            public void WaitForMenu(int times)
            {
                // Polls for up to 300 × 100 ms = 30 s. Splitting on Menu yields one more part than
                // there are menus, so two printed menus give 3 parts, which counts as 2.
                for (int i = 0; i < 300 && Output.Split(Menu).Length - 1 < times; i++)
                    Thread.Sleep(100);
                // Uses Equal rather than at-least, so a menu printed more often than expected also
                // fails.
                Assert.Equal(times, Output.Split(Menu).Length - 1);
            }

            public string Quit()
            {
                Type("q");
                return End();
            }

            public string End() // the end of the input ends the program as q does
            {
                // Closing input gives the program end-of-file.
                process.StandardInput.Close();
                if (!process.WaitForExit(30000))
                    process.Kill();
                // The parameterless wait also lets the asynchronous output reading finish, so
                // Output is complete.
                process.WaitForExit();
                // A run that had to be killed does not end with 0.
                Assert.Equal(0, process.ExitCode);
                return Output;
            }
        }

        [Fact]
        public void TestVersionLoadsListAndCountsUnread()
        {
            using (ImapClient Client = Connect()) // subscribed subfolders that cannot be opened are passed over
            {
                // Created with false, so it cannot be opened, yet it is subscribed.
                IMailFolder noSelect = Client.Inbox.GetSubfolders(false).FirstOrDefault(f => f.Name == "NoSelect") ?? Client.Inbox.Create("NoSelect", false);
                noSelect.Subscribe();
                IMailFolder gone = Client.Inbox.Create("Gone", true);
                gone.Subscribe();
                // Stays subscribed after deletion, leaving a subscription to a folder that no
                // longer exists.
                gone.Delete();
            }
            string output = new Run("1", "T").Quit();

            Assert.Contains("Połączono", output);
            // Three messages across INBOX and INBOX/Sub. Of these, only Pierwsza is read, so two
            // are counted as unread.
            Assert.Contains("Twoja skrzyna ma: 3 wiadomości, w tym: 2 niewyświetlonych wiadomości", output);
            // Loading the list must not mark Druga as read.
            Assert.Equal(new[] { "Pierwsza Seen", "Druga None" }, OnServer("INBOX"));
        }

        [Fact]
        public void OwnServerListsAllMessagesWithTheirFolders()
        {
            string output = new Run("2", "localhost", "user", "<password>", "T", "1").Quit();

            // The trailing newline keeps "INBOX" from also matching "INBOX/Sub". Indexes run on
            // across folders: 1 and 2 in INBOX, 3 in the subfolder.
            Assert.Contains("Pierwsza 0 index:1 Nazwa folderu INBOX\n", output);
            Assert.Contains("Druga 1 index:2 Nazwa folderu INBOX\n", output);
            Assert.Contains("W podfolderze 1 index:3 Nazwa folderu INBOX/Sub\n", output);
            // A second run with a wrong password must report failure and still exit with 0.
            Assert.Contains("Nie udało się", new Run("2", "localhost", "user", "złe hasło").Quit());
        }

        [Fact]
        public void DeletesTheChosenMessage()
        {
            // The input tries to delete index 3 first and index 2 afterwards.
            string output = new Run("1", "T", "2", "1", "3", "2", "1", "2").Quit();

            Assert.Contains("INDEX:2 ... Druga", output);
            Assert.Contains("Nie ma wiadomości o takim INDEXIE", output); // 3 is the subfolder's message
            Assert.DoesNotContain("INDEX:3", output);
            Assert.Equal(new[] { "Pierwsza Seen" }, OnServer("INBOX"));
            Assert.Single(OnServer("INBOX/Sub"));
        }

        [Fact]
        public void NineOrNoNumberGoesBackAndChangesNothing()
        {
            // There is no "q". The run ends in End by closing input after "x".
            Run run = new Run("", "T", "2", "9", "2", "3", "9", "2", "3", "1", "9", "2", "", "2", "3", "", "2", "3", "1", "x");
            // Exactly seven menus must appear before input is closed.
            run.WaitForMenu(7);
            run.End();

            Assert.Equal(new[] { "Pierwsza Seen", "Druga None" }, OnServer("INBOX"));
        }

        [Fact]
        public void DeletesAllOfInboxAfterYes()
        {
            new Run("1", "T", "2", "3", "1", "1", "T").Quit();

            Assert.Empty(OnServer("INBOX"));
            Assert.Equal(new[] { "W podfolderze None" }, OnServer("INBOX/Sub"));
        }

        [Fact]
        public void AfterNoNothingIsFlaggedAndOnlyTheFlaggedAreExpunged()
        {
            // Answering N must leave INBOX untouched, which is checked once the second menu shows.
            Run run = new Run("1", "T", "2", "3", "1", "1", "N");
            run.WaitForMenu(2);
            Assert.Equal(new[] { "Pierwsza Seen", "Druga None" }, OnServer("INBOX"));

            using (ImapClient Client = Connect())
            {
                Client.Inbox.Open(FolderAccess.ReadWrite);
                // In MailKit this index is zero-based, so Druga is flagged here while the program
                // stays connected.
                Client.Inbox.AddFlags(1, MessageFlags.Deleted, true);
            }
            // Afterwards only Druga is gone, so expunging removes what is flagged and nothing
            // else.
            run.Type("2", "2");
            run.WaitForMenu(3);
            run.Quit();

            Assert.Equal(new[] { "Pierwsza Seen" }, OnServer("INBOX"));
            Assert.Equal(new[] { "W podfolderze None" }, OnServer("INBOX/Sub"));
        }

        [Fact]
        public void RefreshLoadsTheListAnewWithNewMessages()
        {
            Run run = new Run("1", "N");
            run.WaitForMenu(1);
            // Answering N at start shows a count of 0, even though the mailbox holds three
            // messages.
            Assert.Contains("Twoja skrzyna ma: 0 wiadomości", run.Output);

            run.Type("R");
            run.WaitForMenu(2);
            using (ImapClient Client = Connect())
                Append(Client.Inbox, "Nowa", MessageFlags.None);
            run.Type("R");
            run.WaitForMenu(3);
            string output = run.Quit();

            // Part 1 is the text between the first and second menu, after the first R: 3 messages,
            // 2 unread. Part 2 follows the append of Nowa: 4 messages, 3 unread.
            Assert.Contains("Twoja skrzyna ma: 3 wiadomości, w tym: 2 niewyświetlonych wiadomości", output.Split(Menu)[1]);
            Assert.Contains("Twoja skrzyna ma: 4 wiadomości, w tym: 3 niewyświetlonych wiadomości", output.Split(Menu)[2]);
        }
    }
}
