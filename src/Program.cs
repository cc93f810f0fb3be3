/*
 * Console IMAP mailbox manager built on MailKit. Main connects and authenticates one ImapClient,
 * optionally fills a shared in-memory List<Mails> from INBOX and its subfolders, and then loops a
 * text menu until "q" or end of input. Listing, counting and choosing by index work from that
 * cached list. Deletion and expunging act on the server and then touch the cache only where
 * Delete_Message removes its entry. Because IMAP keeps one selected folder per connection, methods
 * reopen Inbox before acting on it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace testnetcore
{
    class MainClass
    {
        /// <summary>
        /// Stored in Mails.seen as an int: Wyswietlona (0) for messages carrying the IMAP Seen
        /// flag, Nowa (1) for all others.
        /// </summary>
        private enum Seen
        {
            Wyswietlona = 0,
            Nowa = 1
        }




        
        /// <summary>
        /// Runs setup once, then repeats Basic_UI while running is true; every later operation
        /// shares Client1 and Mail_List.
        /// </summary>
        public static void Main(string[] args)
        {
            Console.Clear();
            Console.WriteLine("Witam w programie zarządzania skrzynką pocztową");
            Console.WriteLine("----Jan Nowak - Firma.example----");
            // Defaults used when the user picks anything other than 2 at the first prompt; the
            // port stays 993 in both cases.
            String Host="imap.mailbox.example";
            int Port = 993;
            String Login="user";
            string password="<password>"; 
            
            Console.WriteLine("Wersja testowa - 1 \nLogowanie do mojego IMAP - 2");
            // Non-numeric input or any number other than 2 keeps the defaults, so only an exact
            // "2" prompts for host, login and password.
            if(int.TryParse(Console.ReadLine(), out int wersja) && wersja == 2 ) 
            {
                Console.WriteLine("Podaj adres IMAP:");
                Host = Console.ReadLine();
                Console.WriteLine("Podaj Login:");
                Login = Console.ReadLine();
                Console.WriteLine("Podaj hasło:");
                password = Console.ReadLine();
            }
            Console.Clear();

           

            int inner_menu;
            bool running =true;
            ImapClient Client1 = new ImapClient ();

            // Only authentication and socket failures are caught and printed; the program then
            // falls through to the IsAuthenticated check below. Any other exception type thrown by
            // Connect or Authenticate ends the program.
            try
            {
                Client1.Connect(Host,Port,MailKit.Security.SecureSocketOptions.SslOnConnect);//pozwala połączyć się z serwerem 
                Client1.Authenticate(Login, password);//Autenyfikuje użytkownika 
            }
            catch (Exception e) when (e is MailKit.Security.AuthenticationException || e is System.Net.Sockets.SocketException)
            {
                Console.WriteLine(e.Message);
            }

            // Shared cache that the local menu function, the counters and the delete code all
            // read; Refresh_List clears and refills this same instance.
            List<Mails> Mail_List = new List<Mails>(); //LISTA WSZYSTKICH MAILI

            // Local function that captures running, Mail_List and Client1, so choosing "q" here
            // stops the loop in Main. Each call prints the counts from the cached list, then
            // handles one menu choice.
            void Basic_UI()
            {
                Console.WriteLine("Wybierz funkcjonalność programu");
                Console.WriteLine("__________________");
                Message_Count(Mail_List);
                Console.WriteLine("1.Wyświetl wszystkie wiadomości");
                Console.WriteLine("2.Opcje usuwania...");
                Console.WriteLine("\nq. Zamknij Program\nR. Odśwież listę");
                string menu = Console.ReadLine();

                switch (menu)
                {

                    // ReadLine returns null when input has ended, so this is treated like "q" and
                    // avoids an endless loop on a closed console.
                    case null:
                    case "q":
                        running = false;
                        break;
                    case "1":
                        lista(Mail_List, 1);
                        break;
                    case "2":
                        Console.Clear();
                        Console.WriteLine("1.Usuwanie wybranej wiadomości");
                        Console.WriteLine("2.Kasowanie wiadomości zaznaczonych jako 'Deleted' (Poróżnianie kosza)");
                        Console.WriteLine("3.Masowe Kasowanie wiadomości...");
                        Console.WriteLine("9.Powrót");
                        
                        // A failed parse leaves inner_menu at 0, which reaches the default branch
                        // and only clears the screen.
                        int.TryParse(Console.ReadLine(), out inner_menu);
                        switch (inner_menu)
                        {
                            case 1:
                                Delete_Message(Client1,Mail_List);
                                break;
                            case 3:
                                Console.WriteLine("1.Kasowanie wszystkich wiadomości w folderze...");
                                Console.WriteLine("9. Powrót");

                                int.TryParse(Console.ReadLine(), out inner_menu);
                                
                                switch (inner_menu)
                                {
                                    case 1:
                                        Console.WriteLine("1. INBOX");
                                        Console.WriteLine("9. Powrót");
                                        int.TryParse(Console.ReadLine(), out inner_menu);
                                        switch (inner_menu)
                                    {
                                        case 1:
                                            Expunge_all_INBOX(Client1);
                                            break;
                                        case 9:
                                            Console.Clear();
                                         break;
                                    }
                                break;
                                    case 9:
                                        Console.Clear();
                                        break;
                                }
                                break;
                            case 2:
                                // Expunges only messages already flagged Deleted in INBOX.
                                // Mail_List is not changed, so those entries stay listed until the
                                // list is refreshed with "R".
                                Client1.Inbox.Open(FolderAccess.ReadWrite,CancellationToken.None);
                                Client1.Inbox.Expunge();
                                break;
                            default:
                                Console.Clear();
                                break;

                        }
                        break;
                    case "3":
                        break;
                    case "4":
                        break;
                    case "R":
                        // Matched case-sensitively, so lowercase "r" falls through the switch and
                        // does nothing.
                        Refresh_List(ref Mail_List, Client1);
                        break;


                }


            }
          
           
            // False when Connect or Authenticate failed above, so the menu is never shown without
            // a logged-in session.
            if (Client1.IsAuthenticated) //PO TEŚCIE POŁĄCZENIA 
            {
                Console.WriteLine("Połączono");
                Client1.Inbox.Open(FolderAccess.ReadWrite ,CancellationToken.None); // UŻYCIE FOLDERU INBOX
                Console.WriteLine("Czy dodać wszystkie maile do listy? Może to być przydatne przy innych operacjach.");
                Console.WriteLine("T- tak");
                Console.WriteLine("N- nie");

                string wybor = Console.ReadLine();
                
                // Any other answer leaves Mail_List empty; the counts then read 0 until "R" fills
                // the list.
                if(wybor == "T" || wybor =="t") 
                    All_Mails_To_List(ref Mail_List,Client1); //PRZEKAZYWANIE ZMIENNEJ REF 

                while(running)
                {
                    Basic_UI();
                }
                


            } else
            {
                Console.WriteLine("Nie udało się połącyzć z serwerem, spróbuj ponownie");
            }


        }

        /// <summary>
        /// Derives the unread count from the cache, not from the server. Example: 5 entries, two
        /// with seen == 1, prints totals 5 and 2.
        /// </summary>
        static void Message_Count(List<Mails> MailList)
        {
            int all = MailList.Count;
            int count = 0;
            foreach (Mails message in MailList)
            {
                if (message.seen == (int)Seen.Nowa)
                    count=count+1;
            }
            Console.WriteLine("Twoja skrzyna ma: "+all+" wiadomości, w tym: "+count+" niewyświetlonych wiadomości");
        }
        
        /// <summary>
        /// Asks for confirmation only after opening INBOX; on "T" or "t" it flags every UID
        /// returned by a search for all messages as Deleted (silently), then expunges them.
        /// Mail_List is left as it was.
        /// </summary>
        static void Expunge_all_INBOX(ImapClient Client) //TESTOOWA FUNKCJA KASOWANIA WSZYSTKICH WIADOMOŚCI PRZEZ USUNIĘCIE WSZYSTKICH UID Z FOLDERU
        {
            Client.Inbox.Open(FolderAccess.ReadWrite,CancellationToken.None);
            Console.WriteLine("Na pewno usunąć wszystkie wiadomości z folderu INBOX?");
            Console.WriteLine("T - tak, N - nie");
            string  sure=Console.ReadLine();
           

            if(sure == "T" || sure=="t")
            {
            foreach (var uid in Client.Inbox.Search(SearchQuery.All))
            {
                Client.Inbox.AddFlags(uid,MessageFlags.Deleted,true);
            }
            Client.Inbox.Expunge();
            }
           
        }
       /// <summary>
       /// Lists the INBOX entries from the cache and deletes the one whose indexofmail the user
       /// types. It works only after All_Mails_To_List has filled the list.
       /// </summary>
       static void Delete_Message(ImapClient Client, List<Mails> MailList)
        {
            
            foreach (Mails item in MailList.Where(item => item.FolderName=="INBOX"))
            {
                Console.WriteLine("INDEX:"+item.indexofmail+" ... "+item.Title);
            }
            Console.WriteLine("Wybierz numer INDEXU, ta wiadomośc zostanie usunięta");
            // A failed parse gives 0, and indexes start at 1, so bad input always reaches the "no
            // such index" message.
            int.TryParse(Console.ReadLine(), out int index);
            Mails chosen = MailList.FirstOrDefault(item => item.FolderName=="INBOX" && item.indexofmail==index);
            if (chosen == null)
            {
                Console.WriteLine("Nie ma wiadomości o takim INDEXIE");
                return;
            }
            // Reopened because loading subfolders selects other folders, which deselects Inbox on
            // this single connection.
            Client.Inbox.Open(FolderAccess.ReadWrite,CancellationToken.None);
            Client.Inbox.AddFlags(chosen.uid,MessageFlags.Deleted,true);
           
           Console.WriteLine(chosen.Title);
            // Passing the UID limits the expunge to the chosen message instead of every Deleted
            // message in INBOX.
            Client.Inbox.Expunge(new[] { chosen.uid });
            // The other entries keep their indexes, so the numbering can have gaps after a
            // deletion; "R" renumbers from 1.
            MailList.Remove(chosen);
           
            
        }
        /// <summary>
        /// Reads straight from the server rather than from Mail_List: it downloads every message in
        /// INBOX, then in each subscribed subfolder of Inbox, and prints subject and date.
        /// </summary>
        static void All_Messages(ImapClient Client)//WYŚWIETLENIE WSZYSTKICH MIAILI NA SKRZYNCE Z FOLDERÓW
        {
            foreach (UniqueId uid in Client.Inbox.Search(SearchQuery.All))
            {
                var message = Client.Inbox.GetMessage(uid);
                Console.WriteLine("[FOLDER]"+uid+message.Subject+" "+message.Date+" ");
                
            }

                    var Folder = Client.Inbox.GetSubfolders(true);
                    foreach (var folder in Folder) 
                    { 
                         if(!folder.Exists) continue;
                         // Folders that reject opening are skipped instead of ending the listing.
                         try { folder.Open(FolderAccess.ReadWrite); } catch (ImapCommandException) { continue; }
                         if(folder.IsOpen && folder.Count > 0)
                         {
                              foreach (UniqueId uid in folder.Search(SearchQuery.All)) 
                              { 
                                 var message = folder.GetMessage(uid); 
                                 Console.WriteLine("[[FOLDER]"+folder+"]:   "+message.Subject+" "+message.Date); 

                              }

                            }

                     }


        }

        /// <summary>
        /// Rebuilds the cache from the server and prints the elapsed milliseconds. It covers INBOX
        /// first, then every subscribed subfolder of Inbox that exists and can be opened. One index
        /// counter runs across all folders. Example: 3 INBOX messages get 1–3, and a subfolder
        /// holding 2 gets 4–5.
        /// </summary>
        public static void All_Mails_To_List(ref List<Mails> MailList,ImapClient Client)
        {
            System.Diagnostics.Stopwatch watch= new System.Diagnostics.Stopwatch();
            watch.Start();

             
            // Inbox must be open before the search and fetch below.
            Client.Inbox.Open(FolderAccess.ReadWrite,CancellationToken.None);
           IList<UniqueId> uids = Client.Inbox.Search(SearchQuery.All);
            int index=0;
            // Requests only flags, so summary.Flags is filled; the subject comes from downloading
            // each full message.
            IList<IMessageSummary> messages = Client.Inbox.Fetch(uids,MessageSummaryItems.Flags);
            Console.WriteLine("[INBOX]");
                     foreach (var summary in messages) {
                        // Fetches by sequence index, which matches the summary, because the folder
                        // is not changed between Fetch and this loop.
                        var message = Client.Inbox.GetMessage(summary.Index);
                        // Incremented before assignment, so the first message gets index 1, not 0.
                        index++;
                       // Sets seen from the server's Seen flag: Wyswietlona if present, Nowa
                       // otherwise.
                       if (summary.Flags.Value.HasFlag(MessageFlags.Seen))
                        {
                           Console.WriteLine(""+index+" Wiadomość dodana do listy [przeczyatana]" + summary.Folder.FullName);
                           MailList.Add(new Mails
                           {
                               Title = message.Subject,
                               uid = summary.UniqueId,
                               seen = (int)Seen.Wyswietlona,
                               FolderName=summary.Folder.FullName,
                               indexofmail=index
                           }) ;
                           Console.WriteLine(summary.Flags.Value);

                        }  
                       else
                        {
                            Console.WriteLine("" + index + " Wiadomość dodana do listy [nieprzeczytana]" + summary.Folder.FullName);
                            MailList.Add(new Mails
                            {
                                Title = message.Subject,
                                uid = summary.UniqueId,
                                seen = (int)Seen.Nowa,
                                FolderName=summary.Folder.FullName,
                                indexofmail=index
                            });

                            Console.WriteLine(summary.Flags.Value);
                        }

                    }


                // Passing true limits this to subscribed subfolders.
                var Folder = Client.Inbox.GetSubfolders(true);
                                               
                foreach (var folder in Folder) 
                {
                       

                     if(folder.Exists)
                     {
                               Console.WriteLine(folder);
                               // Opening a subfolder deselects Inbox, which is why later INBOX
                               // operations reopen it first.
                               try { folder.Open(FolderAccess.ReadWrite); } catch (ImapCommandException) { continue; }

                        }
                     else continue;

                     
                     IList<UniqueId> UID = folder.Search(SearchQuery.All);

                // Same flag-only fetch and seen mapping as for INBOX, continuing the shared index.
                foreach (var summary in folder.Fetch(UID, MessageSummaryItems.Flags))
                {
                            Console.WriteLine();
                             index++;
                             var message = folder.GetMessage(summary.Index);//POBIERANIE OBIEKTU WIADOMOŚCI
                             if (summary.Flags.Value.HasFlag(MessageFlags.Seen))//SPRAWDZENIE FLAG WIADOMOŚCI 
                             {
                                Console.WriteLine(""+index+" Wiadomość dodana do listy [przeczyatana]" + summary.Folder.FullName);
                                MailList.Add(new Mails
                                {
                                    Title = message.Subject,
                                    uid = summary.UniqueId,
                                    seen = (int)Seen.Wyswietlona,
                                    FolderName=summary.Folder.FullName,
                                    indexofmail=index
                                }) ;
                                Console.WriteLine(summary.Flags.Value);

                             }  
                            else
                             {
                                 Console.WriteLine(""+index+" Wiadomość dodana do listy [nieprzeczytana]" + summary.Folder.FullName);
                                 MailList.Add(new Mails
                                 {
                                     Title = message.Subject,
                                     uid = summary.UniqueId,
                                     seen = (int)Seen.Nowa,
                                     FolderName=summary.Folder.FullName,
                                     indexofmail=index
                                 });

                                 Console.WriteLine(summary.Flags.Value);
                             }

                         
                     }
             }
              // Timing covers the whole scan, including every full message download.
              watch.Stop();

         Console.WriteLine(string.Format("Execution Time: {0} ms", watch.ElapsedMilliseconds));

        }
        
        /// <summary>
        /// Prints each cached entry with seen shown as the raw 0 or 1.
        /// </summary>
        public static void lista(List<Mails> MailList,int a)
        {
            foreach (Mails message in MailList)
                    {
                        Console.WriteLine(message.Title+" "+message.seen+" index:"+message.indexofmail+" Nazwa folderu "+message.FolderName);
                    }
        }
       
        
        /// <summary>
        /// Clears the list and refills it in place; indexes restart at 1 and reflect deletions made
        /// since the last load.
        /// </summary>
        public static void Refresh_List(ref List<Mails> MailList, ImapClient Client)//METODA POSHORĄ - OŚWIEŻENIA LISTY 
        {
                MailList.Clear();
                All_Mails_To_List(ref MailList, Client);
           
        }
        
        /// <summary>
        /// Opens each existing, subscribed subfolder of Inbox, skipping any that fail to open. It
        /// fetches the flags of all its messages and prints one blank line per message.
        /// </summary>
        public static void Special_folders(ImapClient Client,List<Mails> MailList, string option)
        {
            
            var Folder = Client.Inbox.GetSubfolders(true);
                                               
                foreach (var folder in Folder) 
                {
                       

                     if(folder.Exists)
                     {
                               Console.WriteLine(folder);
                               try { folder.Open(FolderAccess.ReadWrite); } catch (ImapCommandException) { continue; }

                        }
                     else continue;

                     
                     IList<UniqueId> uids= folder.Search(SearchQuery.All);
                          IList<IMessageSummary> messages = folder.Fetch(uids,MessageSummaryItems.Flags);
                            
                            foreach (var message in messages) { 
                            
                            Console.WriteLine();
                        }
        }
             




                    }
    }
    
}
