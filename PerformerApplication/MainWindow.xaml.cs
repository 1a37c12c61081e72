/*
 * Runs the performer's main window: it renders chat into an embedded browser, keeps the public,
 * group and show customer lists, and turns clicks, keys and menu choices into calls on the App
 * object passed to the constructor. Public methods called from other threads first check
 * Dispatcher access and re-invoke themselves on the UI thread, so lists and browser content are
 * changed only there. A chat line goes from WriteChat through InsertChat, which builds its HTML,
 * into AddMessage, which either calls page script or rebuilds the page body, depending on
 * app.AllowTipAnimation. Clicks in the chat page resolve a customer by name and feed the context
 * menu, the whisper prefix and the notes tab, which share wbclickedUser, clickedText and
 * NotesClickedUser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Common.App;
using Common.Chat;
using Common.Util;
using mshtml;
using Performer_Application_v5.x.Util;
using Common.Forms;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Delegate types matching the methods below, used with Dispatcher.Invoke when a method is
        /// called off the UI thread. Each must keep the exact parameter list of the method it
        /// wraps, because Invoke passes the object array by position. WriteChatDelegate wraps
        /// InsertChat, whose optional status and level become required arguments here.
        /// </summary>
        private delegate void AddCustomerDelegate(Common.Chat.SysCustomer customer);
        private delegate void RemoveCustomerDelegate(int token);
        private delegate void ShowPublicUserListDelegate();
        private delegate void FontSizeDelegate(int size);
        private delegate void HandleWhisperDelegate(string name);
        private delegate void AddGroupCustomerDelegate(Common.Chat.SysCustomer customer);
        private delegate void RemoveGroupCustomerDelegate(int token);
        private delegate void ShowGroupUserListDelegate();
        private delegate void AddShowCustomerDelegate(Common.Chat.SysCustomer customer);
        private delegate void RemoveShowCustomerDelegate(int token);
        private delegate void ShowShowUserListDelegate();
        private delegate void UpdatePreviewImageDelegate(BitmapSource source);
        private delegate void SetCustomerTimeLeftDelegate(int token, int seconds, bool showTimer);
        public delegate void ClearShowUsersListsDelegate();
        private delegate void WriteChatDelegate(string fontClass, string chatText, bool allowRewards, string status, string level);
        private delegate void RefreshMessageDelegate();
        private delegate void AddCustomerNoteDelegate(string token);
        private delegate void AddKiirooCustomerDelegate(Common.Chat.SysCustomer customer);
        private delegate void RemoveKiirooCustomerDelegate(object sender, RoutedEventArgs e);
        private delegate void ClearMessagesDelegate();
        private delegate void WriteChatLinkDelegate(string text);
        private delegate void SetUserWebBrowserDelegate();
        private delegate void ToggleCustomerVideoDelegate(int custId);

        /// <summary>
        /// Application object that owns session state. Almost every handler forwards to it, and the
        /// nested command classes read its flags and config through this field.
        /// </summary>
        App app;
        public App App { get { return app; } }

        /// <summary>
        /// Cap on retained chat lines. Once a list passes 200 entries the oldest 50 are dropped in
        /// one step, so adding a 201st message leaves 151. Trimming in blocks means the list is not
        /// shifted on every new message.
        /// </summary>
        const int MAX_MESSAGES = 200;
        const int MAX_DELETE = 50;
        /// <summary>
        /// Setting this rebuilds the page through RefreshMessages, so the new size reaches every
        /// retained line in the non-script rendering path. ChangeFontSize uses it only when tip
        /// animation is off.
        /// </summary>
        public int FontSize
        {
            get { return fontSize; }
            set { fontSize = value; RefreshMessages(); }
        }

        /// <summary>
        /// Customer whose bio is open in the notes tab. It is set before LoadNotesTab and cleared
        /// when the tab closes or saves. CustomerNotesBefore holds the note as loaded, so Close and
        /// Save can tell whether the editor text changed.
        /// </summary>
        public Common.Chat.SysCustomer NotesClickedUser;
        public string CustomerNotesBefore;
        /// <summary>
        /// Recipient of the message tab. The send-message command or menu item sets it, and a send
        /// or cancel clears it.
        /// </summary>
        public Common.Chat.SysCustomer MessageClickedUser;

        /// <summary>
        /// Customer lists for the public room, group show and private show. CustomerListView shows
        /// one of them at a time, chosen by the Show*UserList methods, and each list checks Token
        /// before adding. Each list also serves as its own lock object.
        /// </summary>
        public ObservableCollection<Common.Chat.SysCustomer> userListPublic = new ObservableCollection<Common.Chat.SysCustomer>();
        public ObservableCollection<Common.Chat.SysCustomer> userListGroup = new ObservableCollection<Common.Chat.SysCustomer>();
        public ObservableCollection<Common.Chat.SysCustomer> userListShow = new ObservableCollection<Common.Chat.SysCustomer>();
        /// <summary>
        /// Names shown in the device users tab. EnableKiirooForUser adds an entry only when no
        /// existing entry matches the customer's nickname or username.
        /// </summary>
        public ObservableCollection<KiirooUser> userListKiiroo = new ObservableCollection<KiirooUser>();
        /// <summary>
        /// Prefixes put in front of lines written to ErrorManager, separating ordinary log entries
        /// from error entries.
        /// </summary>
        public string logHeader = "Log ";
        public string errHeader = "Error ";


        /// <summary>
        /// Inner text of the last chat line that was right-clicked or double-clicked, as trimmed by
        /// GetNameFromText. The copy menu items cut the username and the message out of it at the
        /// first colon.
        /// </summary>
        string clickedText = "";
        /// <summary>
        /// Customer resolved from the last clicked chat line, or null when the name matched nobody
        /// in the displayed list. The chat context-menu handlers act on this value.
        /// </summary>
        private Common.Chat.SysCustomer wbclickedUser;
        /// <summary>
        /// Retained chat HTML for the two rendering paths. messages feeds full body rebuilds and
        /// messagesUsingJS feeds script refreshes. Only the list of the active path grows, and both
        /// are trimmed by MAX_MESSAGES.
        /// </summary>
        ArrayList messages = new ArrayList();
        ArrayList messagesUsingJS = new ArrayList();

        /// <summary>
        /// Event interfaces of the MSHTML documents in the chat, emoji, help and contest browsers.
        /// The handlers below have the shapes of their keydown, contextmenu, dragstart, click and
        /// mouse events.
        /// </summary>
        private HTMLDocumentEvents2_Event DocumentEvents;
        private HTMLDocumentEvents2_Event EmojiEvents;
        private HTMLDocumentEvents2_Event HelpEvents;
        private HTMLDocumentEvents2_Event ContestEvents;
        /// <summary>
        /// Serialises writes to the chat document and its script calls, since AddMessage,
        /// ClearMessages and RefreshMessages all change the same page.
        /// </summary>
        private object documentLock = new object();
        /// <summary>
        /// Chat page as an MSHTML document. The non-script path replaces its body innerHTML
        /// wholesale on every change.
        /// </summary>
        private IHTMLDocument2 ChatDocument;

        /// <summary>
        /// The only URL the chat browser may load in place. webBrowserChat_Navigating cancels
        /// anything else, and contestSourceUrl plays the same role for the contest browser.
        /// </summary>
        private string sourceUrl;
        private string contestSourceUrl;

        /// <summary>
        /// Base markup placed at the top of the chat body before the retained messages.
        /// ClearMessages resets the body to it, and RefreshMessages does nothing while it is null
        /// or empty.
        /// </summary>
        private string documentTextOriginal;
        /// <summary>
        /// When false, the closing handler skips the exit confirmation and goes straight to logout
        /// or to saving settings.
        /// </summary>
        public bool normalExit = true;
        /// <summary>
        /// Set by a mouse-down in chat while tip animation is off. While it is true, the non-script
        /// path no longer scrolls the body after each new message.
        /// </summary>
        public bool stopScroll = false;
        /// <summary>
        /// Font size in pixels that the non-script path writes into the wrapper div. The starting
        /// value 16 is one of the combo box choices.
        /// </summary>
        private int fontSize = 16;

        /// <summary>
        /// Links written by WriteLink. The chat browser opens these in the external browser and
        /// cancels every other navigation except its own page. WriteLink and the navigating handler
        /// both take this list's lock.
        /// </summary>
        private ArrayList allowedLinks = new ArrayList();

        public MainWindow(App app)
        {
            // app must be set before the Set*SourceUrl calls below, because SetSourceUrl and
            // SetContestSourceUrl only navigate when app is non-null.
            this.app = app;
            InitializeComponent();

            // Drop the cached copies of the three pages through WinINet before loading them, so
            // each start fetches the current pages from the server.
            DeleteCacheForUrl(ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/pa-html-chat.html");
            DeleteCacheForUrl(ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/emoji.html");
            DeleteCacheForUrl(ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/faqs.html");

            SetSourceUrl(ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/pa-html-chat.html");
            emojiBrowser.Source = new Uri(ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/emoji.html");
            webBrowserHelp.Source = new Uri(ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/faqs.html");
            // The contest browser starts on the help page URL. SetContestSourceUrl can later point
            // it elsewhere, and its navigating handler follows the new URL.
            SetContestSourceUrl(ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/faqs.html");

            // Bindings in the window resolve against App, while the customer list binds to the
            // window itself.
            this.DataContext = this.app;

            // Data binding for the customer list
            CustomerListView.DataContext = this;
            CustomerListView.ItemsSource = userListPublic;
            // Each list's default collection view gets a CustomerSort, so whichever list is
            // swapped into CustomerListView appears sorted without sorting again on the swap. The
            // cast relies on WPF giving IList sources such as ObservableCollection a
            // ListCollectionView as their default view.
            ListCollectionView publicData = ((ListCollectionView)CollectionViewSource.GetDefaultView(this.userListPublic));
            ListCollectionView groupData = ((ListCollectionView)CollectionViewSource.GetDefaultView(this.userListGroup));
            ListCollectionView showData = ((ListCollectionView)CollectionViewSource.GetDefaultView(this.userListShow));
            publicData.CustomSort = new CustomerSort();
            groupData.CustomSort = new CustomerSort();
            showData.CustomSort = new CustomerSort();

            // The saved window geometry is restored last, once the named columns exist after
            // InitializeComponent.
            SetupWindowPosition();
        }

        /// <summary>
        /// Restores size, position and the three column weights from user settings, which
        /// WindowClosing_Click saves. Column widths are star values, so saved weights 1, 2 and 1
        /// give the middle chat column half of the width. Maximized is applied after the bounds are
        /// set, so restoring the window later returns it to the saved normal size.
        /// </summary>
        private void SetupWindowPosition()
        {
            Top = Properties.Settings.Default.Top;
            Left = Properties.Settings.Default.Left;
            this.Height = Properties.Settings.Default.Height;
            this.Width = Properties.Settings.Default.Width;
            firstColumn.Width = new GridLength(Performer_Application_v5.x.Properties.Settings.Default.FirstColumnWidth, GridUnitType.Star);
            secondColumn.Width = new GridLength(Performer_Application_v5.x.Properties.Settings.Default.SecondColumnWidth, GridUnitType.Star);
            thirdColumn.Width = new GridLength(Performer_Application_v5.x.Properties.Settings.Default.ThirdColumnWidth, GridUnitType.Star);
            
            if (Properties.Settings.Default.Maximized)
            {
                this.WindowState = WindowState.Maximized;                
            }
        }

        #region latest and greatest updates

        // ICommands Stuff for context menu control
        #region Context Menu Stuff
        public class AllowKiirooCommand : ICommand
        {
            /// <summary>
            /// The command keeps the last parameter in clickedUser. Both CanExecute and Execute
            /// overwrite the field, so it only mirrors the latest call.
            /// </summary>
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public AllowKiirooCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Returns false for guest, studio and monitor accounts, when the app's device session
            /// flag is off, or when the device is already enabled for everyone. The
            /// CustomerListView lock is the same object that the window's list readers lock.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser.Type == "guest" || !mainWindow.app.IsOnKiiroo || mainWindow.app.KiirooEnabledForAll
                        || clickedUser.Type == "studio" || clickedUser.Type == "monitor")
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Hooking CommandManager.RequerySuggested makes WPF run CanExecute again on focus and
            /// input changes. Menu items therefore follow break and permission state without
            /// explicit notifications, and the other commands below use the same pattern.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// Adds the customer through EnableKiirooForUser, which also updates the device user
            /// list, then refreshes the list view so the new name appears.
            /// </summary>
            public void Execute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser != null)
                {
                    mainWindow.EnableKiirooForUser(clickedUser);
                }
                mainWindow.ListViewKiirooUsers.Items.Refresh();
            }
        }
        /// <summary>
        /// Row item for the device users list. The ItemTemplate binds this name, and
        /// RemoveKiirooUser finds the row through the X button's DataContext.
        /// </summary>
        public class KiirooUser
        {
            public string KiirooUsername { get; set; }
        }

        public class SendWhisperCommand : ICommand
        {
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public SendWhisperCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Whispering is offered for every customer type, and is turned off only while
            /// app.IsOnBreak is set.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (mainWindow.app.IsOnBreak)
                {
                    return false;
                }
                return true;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// Studio accounts are addressed as Monitor. Everyone else is addressed by Username
            /// whatever the show state, unlike the chat-click paths, which use NickName outside a
            /// show.
            /// </summary>
            public void Execute(object parameter)
            {
                string name = "";
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }

                if (clickedUser.Type == "studio")
                {
                    name = "Monitor";
                }
                else
                {
                    name = clickedUser.Username;
                }
                HandleWhisper(name);
            }

            /// <summary>
            /// Prefills the chat box with a slash command naming the recipient, so Ann becomes
            /// "/Ann ", and moves the caret to the end so typing follows. An empty name leaves the
            /// box untouched, and any exception from the text box is swallowed.
            /// </summary>
            private void HandleWhisper(string name)
            {
                if (name.Length > 0)
                {
                    try
                    {
                        mainWindow.chatTextBox.Text = "/" + name + " ";
                        mainWindow.chatTextBox.SelectionStart = mainWindow.chatTextBox.Text.Length;
                        mainWindow.chatTextBox.Focus();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Label and value pair for one row of the bio grid that LoadNotesTab builds.
        /// </summary>
        public class NoteTabItems
        {
            public string Information { get; set; }
            public string Value { get; set; }

            public NoteTabItems(string info, string value)
            {
                this.Information = info;
                this.Value = value;
            }
        }

     

        public class ShowNotesAndBioCommand : ICommand
        {
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public ShowNotesAndBioCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Bio and notes exist only for registered customers, so guest, studio and monitor
            /// accounts are excluded.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser.Type == "guest" || clickedUser.Type == "studio" || clickedUser.Type == "monitor")
                {
                    return false;
                }
                return true;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// Fetches the profile synchronously through the web service. On failure it shows a
            /// warning and leaves the notes tab as it was. On success the loaded note is stored in
            /// CustomerNotesBefore before LoadNotesTab fills the editor, and Close and Save later
            /// compare against it.
            /// </summary>
            public void Execute(object parameter)
            {
                Common.Chat.WebServices.CustomerBioProfile bio;
                string error;
                bool success;

                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                mainWindow.NotesClickedUser = clickedUser;
                success = Common.Chat.WebServices.GetUserProfile(mainWindow.App.Performer.Id, mainWindow.NotesClickedUser.UserId,
                        mainWindow.NotesClickedUser.Username, mainWindow.App.Performer.WebserviceKey, out bio, out error);
                if (!success)
                {
                    StandardDialogs.ShowWarning("Failed to retrieve customer information\nError message: " + error, "Error loading");
                    return;
                }

                mainWindow.CustomerNotesBefore = bio.note;
                mainWindow.LoadNotesTab(bio);          
            }
        }

        public class SendMessageCommand : ICommand
        {
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public SendMessageCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Uses the same exclusions as notes, because only registered customers can receive
            /// site messages.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser.Type == "guest" || clickedUser.Type == "studio" || clickedUser.Type == "monitor")
                {
                    return false;
                }
                return true;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// Records the recipient and opens the message tab with the username filled in.
            /// </summary>
            public void Execute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                mainWindow.MessageClickedUser = clickedUser;
                mainWindow.HandleMessageTab(mainWindow.MessageClickedUser);
            }
        }

        public class IgnoreUserCommand : ICommand
        {
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public IgnoreUserCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Any non-null customer except studio and monitor accounts can be ignored, guests
            /// included.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser != null && clickedUser != null && clickedUser.Type != "studio" && clickedUser.Type != "monitor" )
                {
                    return true;
                }
                return false;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// Asks for confirmation using the nickname, then passes the customer to
            /// app.IgnoreUser. Answering No changes nothing.
            /// </summary>
            public void Execute(object parameter)
            {
                string message, caption;
                MessageBoxButton buttons;
                MessageBoxImage image;

                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                message = "Are you sure you want to Ignore " + clickedUser.NickName + "?";
                caption = "Confirm Ignore?";
                buttons = MessageBoxButton.YesNo;
                image = MessageBoxImage.Question;
                if (MessageBox.Show(message, caption, buttons, image) == MessageBoxResult.Yes)
                {
                    mainWindow.app.IgnoreUser(clickedUser);
                }
            }
        }

        public class SilenceCommand : ICommand
        {
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public SilenceCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Same rule as ignore, plus config.permissionSilence, so the item is disabled when the
            /// account lacks that permission.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser != null && clickedUser != null && clickedUser.Type != "studio" && clickedUser.Type != "monitor"
                        && mainWindow.app.config.permissionSilence)
                {
                    return true;
                }
                return false;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// A confirmed silence is sent as BootUser with AdminSilence.WARN. Eject and ban use
            /// the same call with different message types.
            /// </summary>
            public void Execute(object parameter)
            {
                string message, caption;
                MessageBoxButton buttons;
                MessageBoxImage image;

                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                message = "Are you sure you want to Silence " + clickedUser.NickName + "?";
                caption = "Confirm Silence?";
                buttons = MessageBoxButton.YesNo;
                image = MessageBoxImage.Question;
                if (MessageBox.Show(message, caption, buttons, image) == MessageBoxResult.Yes)
                {
                    mainWindow.app.BootUser(clickedUser, MessageTypes.AdminSilence.WARN);
                }
            }
        }

        public class EjectCommand : ICommand
        {
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public EjectCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Besides excluding studio and monitor accounts, this requires config.permissionEject.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser != null && clickedUser != null && clickedUser.Type != "studio" && clickedUser.Type != "monitor"
                    && mainWindow.app.config.permissionEject)
                {
                    return true;
                };
                return false;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// A confirmed eject goes out as BootUser with AdminBoot.WARN and differs from ban only
            /// in that message type.
            /// </summary>
            public void Execute(object parameter)
            {
                string message, caption;
                MessageBoxButton buttons;
                MessageBoxImage image;

                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                message = "Are you sure you want to Eject " + clickedUser.NickName + "?";
                caption = "Confirm Eject?";
                buttons = MessageBoxButton.YesNo;
                image = MessageBoxImage.Question;
                if (MessageBox.Show(message, caption, buttons, image) == MessageBoxResult.Yes)
                {
                    mainWindow.app.BootUser(clickedUser, MessageTypes.AdminBoot.WARN);
                }
            }
        }
        public class BanCommand : ICommand
        {
            Common.Chat.SysCustomer clickedUser;
            MainWindow mainWindow;

            public BanCommand(MainWindow window)
            {
                this.mainWindow = window;
            }

            /// <summary>
            /// Besides excluding studio and monitor accounts, this requires config.permissionBan.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                if (clickedUser != null && clickedUser != null && clickedUser.Type != "studio" && clickedUser.Type != "monitor"
                    && mainWindow.app.config.permissionBan)
                {
                    return true;
                }
                return false;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// Ban sends AdminBoot.RESTRICT through the same BootUser call as eject.
            /// </summary>
            public void Execute(object parameter)
            {
                string message, caption;
                MessageBoxButton buttons;
                MessageBoxImage image;

                lock (mainWindow.CustomerListView)
                {
                    clickedUser = (Common.Chat.SysCustomer)parameter;
                }
                message = "Are you sure you want to Ban " + clickedUser.NickName + "?";
                caption = "Confirm Ban?";
                buttons = MessageBoxButton.YesNo;
                image = MessageBoxImage.Question;
                if (MessageBox.Show(message, caption, buttons, image) == MessageBoxResult.Yes)
                {
                    mainWindow.app.BootUser(clickedUser, MessageTypes.AdminBoot.RESTRICT);
                }
            }
        }

        /// <summary>
        /// Command properties for bindings. Each get builds a fresh command tied to this window, so
        /// no clickedUser state carries over between menus.
        /// </summary>
        public AllowKiirooCommand AllowKiiroo
        {
            get { return new AllowKiirooCommand(this); }
        }
        public SendWhisperCommand SendWhisper
        {
            get { return new SendWhisperCommand(this); }
        }
        public ShowNotesAndBioCommand ShowNotesAndBio
        {
            get { return new ShowNotesAndBioCommand(this); }
        }
        public SendMessageCommand SendMessage
        {
            get { return new SendMessageCommand(this); }
        }
        public IgnoreUserCommand IgnoreUser
        {
            get { return new IgnoreUserCommand(this); }
        }
        public SilenceCommand Silence
        {
            get { return new SilenceCommand(this); }
        }
        public EjectCommand Eject
        {
            get { return new EjectCommand(this); }
        }
        public BanCommand Ban
        {
            get { return new BanCommand(this); }
        }

        #endregion


        /// <summary>
        /// Records the URL the chat browser may show and reloads the page. The cache entry is
        /// removed first so the reload fetches from the server, and any failure of that call is
        /// ignored. The navigating handler compares against sourceUrl, so the field must be set
        /// before Navigate, or the page's own navigation would be cancelled.
        /// </summary>
        public void SetSourceUrl(string url)
        {
            Console.WriteLine("The browser has requested SetSourceUrl to: " + url);
            this.sourceUrl = url;
           
            if (app != null)
            {
                try
                {
                    DeleteUrlCacheEntry(url);
                }
                catch { }
                webBrowserChat.Navigate(sourceUrl);
            }
            
        }

        /// <summary>
        /// WinINet entry point that removes one URL from the shared Internet cache that the browser
        /// control reads from.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "DeleteUrlCacheEntry", SetLastError = true)]
        static extern long DeleteUrlCacheEntry(string lpszUrlName);

        /// <summary>
        /// Wraps DeleteUrlCacheEntry and swallows any exception, including one raised when the DLL
        /// cannot be loaded, so page loading continues.
        /// </summary>
        public static void DeleteCacheForUrl(string url)
        {
            try
            {
                DeleteUrlCacheEntry(url);
            }
            catch { }
        }
        /// <summary>
        /// Keeps the chat browser on its page. Any other URL is cancelled, and a URL that exactly
        /// matches a link registered by WriteLink is then opened outside through Internet.OpenURL.
        /// Matching uses the full string, so WriteLink's trailing-slash rule must produce the same
        /// text the page navigates to.
        /// </summary>
        private void webBrowserChat_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            bool allowLink = false;
            Console.WriteLine("The browser is navigating to: " + e.Uri.ToString());
            if (e.Uri.ToString() != sourceUrl)
            {
                e.Cancel = true;
                lock (allowedLinks)
                {
                    foreach (string link in allowedLinks)
                    {
                        if (e.Uri.ToString() == link)
                        {
                            allowLink = true;
                            break;
                        }
                    }
                }
            }
            if (allowLink)
            {
                Internet.OpenURL(e.Uri.ToString(), true);
            }
        }

        /// <summary>
        /// Each load brings a new document, so the chat writes get it as ChatDocument, its body
        /// markup as documentTextOriginal, and its mouse, key and context-menu events are hooked
        /// up again.
        /// </summary>
        private void webBrowserChat_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            ChatDocument = (IHTMLDocument2)((WebBrowser)sender).Document;
            documentTextOriginal = ChatDocument.body.innerHTML;
            DocumentEvents = (HTMLDocumentEvents2_Event)ChatDocument;
            DocumentEvents.onmousedown += webBrowserChat_onmousedown;
            DocumentEvents.onclick += webBrowserChat_Click;
            DocumentEvents.ondblclick += webBrowserChat_DblClick;
            DocumentEvents.onkeydown += webBrowserChat_KeyDown;
            DocumentEvents.oncontextmenu += webBrowserChat_ContextMenuOpening;
        }

        /// <summary>
        /// With tip animation off, a click in chat sets stopScroll so AddMessage stops moving the
        /// view while the performer reads or selects text, and starts app.stopScrollTimer
        /// alongside.
        /// </summary>
        private void webBrowserChat_onmousedown(IHTMLEventObj pEvtObj)
        {
            if (!app.AllowTipAnimation)
            {
                app.stopScrollTimer.Start();
                stopScroll = true;
            }
        }

        /// <summary>
        /// Always returns true, leaving the browser's default click behaviour in place.
        /// </summary>
        private bool webBrowserChat_Click(IHTMLEventObj pEvtObj)
        {
            return true;
        }

        /// <summary>
        /// Double-clicking a chat line whispers its sender. The first class name of the clicked
        /// element must be one of the bubble classes that GetActualFontClass gives customer lines,
        /// so system lines and blank areas return false. The name comes from GetNameFromText and
        /// the customer from the displayed list, and studio or monitor senders are addressed as
        /// Monitor. Focus is queued with BeginInvoke so it runs after the browser finishes handling
        /// the click.
        /// </summary>
        private bool webBrowserChat_DblClick(IHTMLEventObj pEvtObj)
        {
            wbclickedUser = null;
            bool isUserNameHere = false;
            string userType = "";

            try
            {
                this.Dispatcher.BeginInvoke((ThreadStart)(() =>
                {
                  chatTextBox.Focus();
                }));
            }
            catch {  }

            if (pEvtObj.srcElement.className == null)
            {
                Console.WriteLine("You Dbl clicked on nothing");
                return false;
            }

            // Only the first space-separated class counts, so "guestBubble fanclub_gold" is read
            // as guestBubble.
            string[] cNameArray = pEvtObj.srcElement.className.Split(new char[] { ' ' });
            Console.WriteLine("Double click event on = " + pEvtObj.srcElement.className);
            int count = 0;
            foreach (string cName in cNameArray)
            {
                count++;
                if (count == 1)
                {
                    userType = cName;
                }
            }

            if (userType != "vipBubble" && userType != "guestBubble" && userType != "paidBubble" && userType != "memberBubble")
            {
                Console.WriteLine(userType + " is not a valid userType, this is from dbl click event!");
                return false;
            }
            else
            {
                Console.WriteLine(userType + " is a valid userType, this is from dbl click event");
                string userName;
                isUserNameHere = GetNameFromText(pEvtObj, out userName);

                {
                    Console.WriteLine("Dbl click from webBrowser and the user name is = " + userName);
                    if (isUserNameHere)
                    {
                        // A name that matches no listed customer still returns true, but no
                        // whisper is prefilled.
                        wbclickedUser = GetUserByName(userName);
                        if (wbclickedUser != null)
                        {
                            if (wbclickedUser.Type == "studio")
                            {
                                HandleWhisper("Monitor");
                                return true;
                            }
                            else if (wbclickedUser.Type == "monitor")
                            {
                                HandleWhisper("Monitor");
                                return true;
                            }
                            else
                            {
                                HandleWhisper(app.IsOnShow ? wbclickedUser.Username : wbclickedUser.NickName);
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }

                    }
                    else { return false; }
                }
            }
        }

        /// <summary>
        /// Filters keys inside the chat page. 17, 65 and 67 (Ctrl, A and C), plus 97 and 99, keep
        /// their default behaviour so selecting and copying work. 112 to 121, which are F1 to F10,
        /// run quick messages. Every other key is zeroed and cancelled, so the page cannot be typed
        /// into or refreshed from the keyboard.
        /// </summary>
        private void webBrowserChat_KeyDown(IHTMLEventObj pEvtObj)
        {
            if (pEvtObj.keyCode == 17 || pEvtObj.keyCode == 65 || pEvtObj.keyCode == 67 || pEvtObj.keyCode == 97 || pEvtObj.keyCode == 99)
            {
                pEvtObj.returnValue = true;
            }
            else if (pEvtObj.keyCode == 112 || pEvtObj.keyCode == 113 || pEvtObj.keyCode == 114 || pEvtObj.keyCode == 115 || pEvtObj.keyCode == 116 ||
                     pEvtObj.keyCode == 117 || pEvtObj.keyCode == 118 || pEvtObj.keyCode == 119 || pEvtObj.keyCode == 120 || pEvtObj.keyCode == 121)
            {
                Browser_KeyDown(pEvtObj);
                pEvtObj.keyCode = 0;
                pEvtObj.returnValue = false;
            }
            else
            {
                pEvtObj.keyCode = 0;
                pEvtObj.returnValue = false;
            }
        }

        /// <summary>
        /// Maps browser key codes 112 to 121 onto quick message slots 1 to 10. Each slot's message
        /// text lives in its menu item's ToolTip, and "No chat message assigned." marks an empty
        /// slot, in which case the performer is offered the configuration dialog.
        /// </summary>
        private void Browser_KeyDown(IHTMLEventObj key)
        {
            switch (key.keyCode)
            {
                case 112:
                    if ((string)quickMessage1.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage1.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 113:
                    if ((string)quickMessage2.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage2.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 114:
                    if ((string)quickMessage3.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage3.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 115:
                    if ((string)quickMessage4.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage4.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 116:
                    if ((string)quickMessage5.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage5.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 117:
                    if ((string)quickMessage6.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage6.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 118:
                    if ((string)quickMessage7.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage7.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 119:
                    if ((string)quickMessage8.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage8.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 120:
                    if ((string)quickMessage9.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage9.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case 121:
                    if ((string)quickMessage10.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage10.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// Window-level counterpart of Browser_KeyDown for WPF keys. F10 arrives as Key.System
        /// because Windows treats it as the menu key, so it is read from SystemKey. Every other
        /// system key, such as an Alt combination, is marked handled and swallowed. F5 is marked
        /// handled as well.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F1:
                    if ((string)quickMessage1.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage1.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.F2:
                    if ((string)quickMessage2.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage2.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.F3:
                    if ((string)quickMessage3.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage3.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.F4:
                    if ((string)quickMessage4.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage4.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.F5:
                    if ((string)quickMessage5.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage5.ToolTip);
                    else
                        this.SetQuickMessage();
                    e.Handled = true;
                    break;
                case Key.F6:
                    if ((string)quickMessage6.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage6.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.F7:
                    if ((string)quickMessage7.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage7.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.F8:
                    if ((string)quickMessage8.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage8.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.F9:
                    if ((string)quickMessage9.ToolTip != "No chat message assigned.")
                        app.UseQuickMessage((string)quickMessage9.ToolTip);
                    else
                        this.SetQuickMessage();
                    break;
                case Key.System:
                    if (e.SystemKey == Key.F10)
                    {
                        if ((string)quickMessage10.ToolTip != "No chat message assigned.")
                            app.UseQuickMessage((string)quickMessage10.ToolTip);
                        else
                            this.SetQuickMessage();
                        e.Handled = true;
                    }
                    else
                        e.Handled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shown when an empty quick message slot is used. Yes opens the configuration dialog
        /// through app.ConfigureQuickMessage, and nothing is sent either way.
        /// </summary>
        private void SetQuickMessage()
        {
            string message = "No custom message set for this item. \n Would you like to create one now?";
            string caption = "Quick Message Error";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;

            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                app.ConfigureQuickMessage();
            }
        }

        /*******Emoji Preview WebBrowser Events****************************/
        private void EmojiBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // The emoji page reports a pick by navigating. Any target other than the page itself
            // is cancelled and turned into chat box text by SendEmojiName.
            if (e.Uri.ToString() != ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/emoji.html")
            {
                SendEmojiName(e.Uri.ToString());
                e.Cancel = true;
            }
        }

        private void EmojiBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            EmojiEvents = (HTMLDocumentEvents2_Event)((WebBrowser)sender).Document;
            EmojiEvents.onkeydown += EmojiEvents_onkeydown;
            EmojiEvents.oncontextmenu += EmojiEvents_oncontextmenu;
            EmojiEvents.ondragstart += EmojiEvents_ondragstart;
        }

        /// <summary>
        /// Keys in the emoji popup are cancelled, and so are its context menu and drag start below,
        /// so the popup only works as a picker.
        /// </summary>
        private void EmojiEvents_onkeydown(IHTMLEventObj pEvtObj)
        {
            pEvtObj.returnValue = false;
        }
        private bool EmojiEvents_oncontextmenu(IHTMLEventObj pEvtObj)
        {
            return false;
        }
        private bool EmojiEvents_ondragstart(IHTMLEventObj pEvtObj)
        {
            return false;
        }

        /// <summary>
        /// Turns a navigation URL from the emoji page into an emoji name. Each '/'-separated piece
        /// containing .png is compared, with quotes stripped, against column 4 of ChatConst.emojis,
        /// and the matching row's column 3 is used. Failing that, the piece after the first '#' is
        /// taken, so a URL ending in #smile gives smile. The name plus a space replaces the chat
        /// box selection; with no match and no '#', only a space is inserted.
        /// </summary>
        private void SendEmojiName(string url)
        {
            string emojiName = "";
            bool IsEmojiUsed = false;
            string[] urlParts = url.Split(new char[] { '/' });
            foreach (string thePart in urlParts)
            {
                if (thePart.IndexOf(".png") >= 0)
                {
                    string emojiPng = thePart.Replace("\"", "");
                    for (int i = 0; i < ChatConst.emojis.GetLength(0); i++)
                    {
                        if (ChatConst.emojis[i, 4] == emojiPng)
                        {
                            emojiName = ChatConst.emojis[i, 3];
                            IsEmojiUsed = true;
                            break;
                        }
                    }
                }
            }
            if (!IsEmojiUsed)
            {
                urlParts = url.Split(new char[] { '#' });
                if (urlParts.Length > 1)
                    emojiName = urlParts[1];
            }
            chatTextBox.SelectedText = emojiName + " ";
            chatTextBox.Focus();
            if (chatTextBox.SelectedText.Length > 0)
            {
                // SelectedText leaves the inserted text selected, so the caret is moved to its end
                // and the selection collapsed, letting typing continue after the emoji.
                chatTextBox.SelectionStart = chatTextBox.SelectionStart + chatTextBox.SelectionLength;
                chatTextBox.SelectionLength = 0;
            }
        }

        /*******End Emoji Preview WebBrowser Events****************************/
        /*******Help Preview WebBrowser Events****************************/
        private void HelpBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // The help browser may only show the help page. Other navigations are cancelled
            // without opening anything.
            if (e.Uri.ToString() != ChatUtil.GetLandavikHttpDomain(false) + "/chat/pages/faqs.html")
                e.Cancel = true;
        }

        private void HelpBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            HelpEvents = (HTMLDocumentEvents2_Event)((WebBrowser)sender).Document;
            HelpEvents.onkeydown += HelpEvents_onkeydown;
            HelpEvents.oncontextmenu += HelpEvents_oncontextmenu;
            HelpEvents.ondragstart += HelpEvents_ondragstart;
        }

        /// <summary>
        /// Same key filter as the chat page, minus the copy keys: F1 to F10 run quick messages and
        /// everything else is cancelled.
        /// </summary>
        private void HelpEvents_onkeydown(IHTMLEventObj pEvtObj)
        {
            if (pEvtObj.keyCode == 112 || pEvtObj.keyCode == 113 || pEvtObj.keyCode == 114 || pEvtObj.keyCode == 115 || pEvtObj.keyCode == 116 ||
                    pEvtObj.keyCode == 117 || pEvtObj.keyCode == 118 || pEvtObj.keyCode == 119 || pEvtObj.keyCode == 120 || pEvtObj.keyCode == 121)
            {
                Browser_KeyDown(pEvtObj);
                pEvtObj.keyCode = 0;
                pEvtObj.returnValue = false;
            }
            else
            {
                pEvtObj.keyCode = 0;
                pEvtObj.returnValue = false;
            }
        }
        /// <summary>
        /// Returning false from these MSHTML handlers cancels the browser's context menu and drag
        /// start, here and in the contest page below.
        /// </summary>
        private bool HelpEvents_oncontextmenu(IHTMLEventObj pEvtObj)
        {
            return false;
        }
        private bool HelpEvents_ondragstart(IHTMLEventObj pEvtObj)
        {
            return false;
        }

        /*******Contest WebBrowser Events****************************/
        public void SetContestSourceUrl(string url)
        {
            // Contest counterpart of SetSourceUrl. It stores the allowed URL before navigating, so
            // the navigating handler accepts the load, and clears that URL's cache entry first.
            Console.WriteLine("The contest browser has requested SetContestSourceUrl to: " + url);
            this.contestSourceUrl = url;

            if (app != null)
            {
                try
                {
                    DeleteUrlCacheEntry(url);
                }
                catch { }
                webBrowserContest.Navigate(contestSourceUrl);
            }

        }
        /// <summary>
        /// Unlike the chat browser, the contest browser drops cancelled navigations instead of
        /// opening them elsewhere.
        /// </summary>
        private void webBrowserContest_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            if (e.Uri.ToString() != contestSourceUrl)
            {
                e.Cancel = true;
            }
        }
        private void webBrowserContest_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            ContestEvents = (HTMLDocumentEvents2_Event)((WebBrowser)sender).Document;
            ContestEvents.onkeydown += ContestEvents_onkeydown;
            ContestEvents.oncontextmenu += ContestEvents_oncontextmenu;
            ContestEvents.ondragstart += ContestEvents_ondragstart;
        }
        private void ContestEvents_onkeydown(IHTMLEventObj pEvtObj)
        {
            if (pEvtObj.keyCode == 112 || pEvtObj.keyCode == 113 || pEvtObj.keyCode == 114 || pEvtObj.keyCode == 115 || pEvtObj.keyCode == 116 ||
                    pEvtObj.keyCode == 117 || pEvtObj.keyCode == 118 || pEvtObj.keyCode == 119 || pEvtObj.keyCode == 120 || pEvtObj.keyCode == 121)
            {
                Browser_KeyDown(pEvtObj);
                pEvtObj.keyCode = 0;
                pEvtObj.returnValue = false;
            }
            else
            {
                pEvtObj.keyCode = 0;
                pEvtObj.returnValue = false;
            }
        }
        private bool ContestEvents_oncontextmenu(IHTMLEventObj pEvtObj)
        {
            return false;
        }
        private bool ContestEvents_ondragstart(IHTMLEventObj pEvtObj)
        {
            return false;
        }

        /// <summary>
        /// Turns one chat line into HTML and appends it through AddMessage. The text is
        /// HTML-encoded first so characters such as &lt; appear literally. Typed emoji codes
        /// (column 0) then become emoji names (column 3), names become the table's image markup
        /// (column 2), and web emoticons are replaced from their own table. When status and level
        /// are both set and app.AllowRewards is on, a badge span is put in front. Any exception,
        /// such as a non-numeric status, is logged and the line is dropped.
        /// </summary>
        private void InsertChat(string fontClass, string chatText, bool allowRewards, string status = "", string level = "")
        {
            try
            {
                string text;
                string html = "";
                bool isReward = false;

                // Replace Regular Emojis With Emoji .png's
                text = HttpUtility.HtmlEncode(chatText);
                // Codes are compared in encoded form because the text is already encoded, so a
                // code containing & must match &amp;.
                for (int i = 0; i < ChatConst.emojis.GetLength(0); i++)
                {
                    string emojiCode = HttpUtility.HtmlEncode(ChatConst.emojis[i, 0]);
                    if (text.IndexOf(emojiCode, StringComparison.Ordinal) >= 0)
                    {
                        text = text.Replace(emojiCode, HttpUtility.HtmlEncode(ChatConst.emojis[i, 3]));
                    }
                }

                // Replace EMOJI names With Emoji .png's
                for (int i = 0; i < ChatConst.emojis.GetLength(0); i++)
                {
                    // This pass runs after the code pass, so a typed code and a typed name end up
                    // as the same markup. The markup itself is inserted unencoded.
                    string emojiName = HttpUtility.HtmlEncode(ChatConst.emojis[i, 3]);
                    if (text.IndexOf(emojiName, StringComparison.Ordinal) >= 0)
                    {
                        text = text.Replace(emojiName, ChatConst.emojis[i, 2]);
                    }
                }

                // Replace Webemoticons with image
                for (int i = 0; i < ChatConst.webemoticons.GetLength(0); i++)
                {
                    string emoticon = HttpUtility.HtmlEncode(ChatConst.webemoticons[i, 0]);
                    // Replace swaps every occurrence at once.
                    if (text.IndexOf(emoticon, StringComparison.Ordinal) >= 0)
                    {
                        text = text.Replace(emoticon, ChatConst.webemoticons[i, 1]);
                    }
                }

                if ((status != "" && status != null) &&
                    (level != "" && level != null) &&
                    this.app.AllowRewards)
                {
                    int iStatus = Convert.ToInt32(status);
                    int iLevel = Convert.ToInt32(level);
                    string sLevel = "";

                    // The badge number combines status and level. Status 1 shows the level alone,
                    // so level 5 gives "5". Statuses 2 to 10 are reduced by one and put before the
                    // level padded to two digits, so status 3 with level 7 gives "207" and status
                    // 10 with level 12 gives "912", and with level 100 "1000". Any other status
                    // leaves the badge empty.
                    if (iStatus == 1)
                    {
                        sLevel = iLevel.ToString();
                    }
                    else if (iStatus > 1 && iStatus < 10)
                    {
                        iStatus--;
                        if (iLevel < 10)
                        {
                            sLevel = iStatus.ToString() + "0" + iLevel.ToString();
                        }
                        else if (iLevel >= 10)
                        {
                            sLevel = iStatus.ToString() + iLevel.ToString();
                        }
                    }
                    else if (iStatus == 10)
                    {
                        iStatus--;
                        if (iLevel < 10)
                        {
                            sLevel = iStatus.ToString() + "0" + iLevel.ToString();
                        }
                        else if (iLevel >= 10 && iLevel != 100)
                        {
                            sLevel = iStatus.ToString() + iLevel.ToString();
                        }
                        else if (iLevel == 100)
                        {
                            sLevel = "1000";
                        }
                    }
                    // The badge class carries the raw status, such as status3, and the line also
                    // gets flirtRewardOn so the page can style rewarded lines.
                    html = "<span class=\"flirtRewardStatus status" + status + "\">" + sLevel + "</span>";
                    isReward = true;
                }

                //the Actual Element
                string added = "<span class=\"" + GetActualFontClass(fontClass) + (isReward ? " flirtRewardOn" : "") + "\">" + html + text + "</span><div class=\"clear\"></div>";
                // Each line is a span with the mapped font class, followed by a clearing div. The
                // bubble class set here is what the click and context-menu handlers later test
                // for.
                AddMessage(added);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError((int)ErrorLevels.ERROR, errHeader + "Couldn't decode message from chat, error message = " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one HTML line by the rendering path that app.AllowTipAnimation selects. With it
        /// on, the line is kept in messagesUsingJS and handed to the page's displayMessage script.
        /// Otherwise it joins messages and the whole body is rebuilt as documentTextOriginal, then
        /// a wrapper div carrying fontSize, then every retained line; this path needs no page
        /// script. Both lists are trimmed past MAX_MESSAGES, and failures are logged, not thrown.
        /// </summary>
        private void AddMessage(string message)
        {
            if (app.AllowTipAnimation)
            {
                lock (this.messagesUsingJS)
                {
                    this.messagesUsingJS.Add(message);
                    if (this.messagesUsingJS.Count > MAX_MESSAGES)
                    {
                        this.messagesUsingJS.RemoveRange(0, MAX_DELETE);
                    }
                }
                // Script calls and body writes share documentLock, so a clear or refresh cannot
                // interleave with an append.
                lock (this.documentLock)
                {
                    try
                    {
                        webBrowserChat.InvokeScript("displayMessage", new Object[] { message });
                    }
                    catch (Exception ex)
                    {
                        ErrorManager.LogError((int)ErrorLevels.ERROR, "Couldn't add message from chat via JS func, error message = " + ex.Message);
                    }
                }
            }
            else
            {
                // Manage original app colored text
                try
                {
                    string content = documentTextOriginal;
                    lock (this.messages)
                    {
                        this.messages.Add(message);
                        if (this.messages.Count > MAX_MESSAGES)
                        {
                            this.messages.RemoveRange(0, MAX_DELETE);
                        }

                        content += "<div id=\"wrapper\" style=\"font-size:" + fontSize + "px\">";
                        foreach (string savedMessage in messages)
                        {
                            content += savedMessage;
                        }
                    }
                    lock (this.documentLock)
                    {
                        ChatDocument.body.innerHTML = content;
                        // scrollIntoView(0) aligns the bottom of the body with the view, which
                        // shows the newest line, unless the performer has paused scrolling by
                        // clicking in chat.
                        if(!this.stopScroll)
                        {
                          ChatDocument.body.scrollIntoView(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorManager.LogError((int)ErrorLevels.ERROR, errHeader + "Couldn't add message to chat, error message = " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Routes a system text to the error writer or the normal system writer, depending on the
        /// flag.
        /// </summary>
        public void WriteChat(string message, bool error)
        {
            if (error)
            {
                WriteSystemErrorMessage(message);
            }
            else
            {
                WriteSystemMessage(message);
            }
        }

        /// <summary>
        /// Maps a sender or message type to the CSS classes on the chat line. vip, guest, paid and
        /// member get a bubble class, so vip gives vipBubble. Admin kinds get adminMessages plus
        /// the kind, so tip gives "adminMessages tip". powerBoost, vsMonitor, studioMonitor and
        /// anything containing fanclub_ get guestBubble first, so they are clickable like guest
        /// lines. Any other non-empty class passes through unchanged, and an empty one becomes
        /// "adminMessages adminStandard".
        /// </summary>
        private string GetActualFontClass(string fontClass)
        {
          if(fontClass == "vip" ||  fontClass == "guest" || fontClass == "paid" || fontClass == "member")
          {
              return fontClass + "Bubble";
          }

          if (fontClass == "adminStandard" || fontClass == "adminCritical" || fontClass == "tip" || fontClass == "topic" || fontClass == "welcome")
          {
              return "adminMessages " + fontClass; 
          }

          if (
              fontClass == "powerBoost" ||
              fontClass == "vsMonitor" ||
              fontClass == "studioMonitor" ||
              fontClass.IndexOf("fanclub_") >= 0)
          {
              return "guestBubble " + fontClass;
          }

          if(fontClass != "")
          {
            return fontClass;
          }

          return "adminMessages adminStandard";
      }

      /// <summary>
      /// Writes a plain system line prefixed "System:" without a reward badge and logs it as an
      /// action. Its two-class string reaches GetActualFontClass's pass-through rule and stays
      /// unchanged.
      /// </summary>
      public void WriteSystemMessage(string message)
        {
            WriteChat("adminMessages adminStandard", "System: " + message, false, "", "");
            ErrorManager.LogMessage((int)LogLevels.ACTION, logHeader + "Written to Chat: " + message);
        }

        /// <summary>
        /// Error line in the critical style, prefixed "System Error:" before it is written and
        /// logged.
        /// </summary>
        public void WriteSystemErrorMessage(string message)
        {
            message = "System Error: " + message;
            WriteChat("adminMessages adminCritical", message, false, "", "");
            ErrorManager.LogError((int)LogLevels.ACTION, logHeader + "Written to Chat: " + message);
        }

        /// <summary>
        /// Administrator notices reuse the critical style with their own prefix.
        /// </summary>
        public void WriteSystemAdminMessage(string message)
        {
            message = "Administrator: " + message;
            WriteChat("adminMessages adminCritical", message, false, "", "");
            ErrorManager.LogError((int)LogLevels.ACTION, logHeader + "Written to Chat: " + message);
        }

        /// <summary>
        /// Empties the chat on the UI thread. With tip animation on, the script list is cleared and
        /// the page's clearMessages script runs. Otherwise the retained list is emptied and the
        /// body is reset to documentTextOriginal. Each path logs its own failures.
        /// </summary>
        public void ClearMessages()
        {
            // Invoke blocks the calling thread until the UI thread has run the method, so a caller
            // on another thread sees the work done when the call returns. The other marshalling
            // methods in this class behave the same way.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ClearMessagesDelegate(this.ClearMessages));
                return;
            }

            if (app.AllowTipAnimation)
            {
                lock (this.messagesUsingJS)
                {
                    this.messagesUsingJS.Clear();
                }

                lock (this.documentLock)
                {
                    try
                    {
                        webBrowserChat.InvokeScript("clearMessages");
                        Console.WriteLine("**** ClearChatNew - Clearing all messages via JS function call ****");
                       
                    }
                    catch (Exception ex)
                    {
                        ErrorManager.LogError((int)ErrorLevels.ERROR, "Couldn't add message from chat via JS func, error message = " + ex.Message);
                    }
                }
            }
            else
            {
                //Manage Original app colored text
                try
                {
                    lock (this.messages)
                    {
                        this.messages.Clear();
                    }
                    lock (this.documentLock)
                    {
                       
                        ChatDocument.body.innerHTML = documentTextOriginal;
                        Console.WriteLine("**** ClearMessages - done without JS func call ****");
                    }
                }
                catch (Exception ex)
                {
                    ErrorManager.LogError((int)ErrorLevels.ERROR, "Error clearing the data text on the WebBrowser -- " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Redraws every retained line, which a font size change needs. The script path clears the
        /// page and sends all lines joined into a single displayMessage call. The other path
        /// rebuilds the body as AddMessage does but closes the wrapper div and does not scroll.
        /// That path does nothing until documentTextOriginal has content.
        /// </summary>
        public void RefreshMessages()
        {

            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new RefreshMessageDelegate(this.RefreshMessages));
                return;
            }

            if (app.AllowTipAnimation)
            {
                string content = "";
                lock (this.messagesUsingJS)
                {
                    foreach (string savedMessage in this.messagesUsingJS)
                    {
                        content += savedMessage;
                    }
                }
                lock (this.documentLock)
                {
                    try
                    {
                        webBrowserChat.InvokeScript("clearMessages");
                        webBrowserChat.InvokeScript("displayMessage", new Object[] { content });
                        Console.WriteLine("**** WriteChat - Adding Refreshed messages via JS function call ****");
                      
                    }
                    catch (Exception ex)
                    {
                        ErrorManager.LogError((int)ErrorLevels.ERROR, "Couldn't add message from chat via JS func, error message = " + ex.Message);
                    }
                }
            }
            else
            {
                // Manage original app colored text
                try
                {
                    if (documentTextOriginal != null && documentTextOriginal != "")
                    {
                        string content = documentTextOriginal;
                        lock (this.messages)
                        {
                            content += "<div id=\"wrapper\" style=\"font-size:" + fontSize + "px\">";
                            foreach (string savedMessage in this.messages)
                            {
                                content += savedMessage;
                            }
                        }
                        content += "</div>";
                        lock (this.documentLock)
                        {
                            ChatDocument.body.innerHTML = content;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorManager.LogError((int)ErrorLevels.ERROR, "Error Refreshing the data text on the WebBrowser due to a fontsize change -- " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Posts a clickable link as a system line and registers it in allowedLinks, so the chat
        /// browser's navigating handler opens it externally. The text is trimmed, and unless it
        /// already ends in / or contains ?, it gets a trailing slash: a/b becomes a/b/ while
        /// a/b?x=1 is kept. The same normalised string is stored and written into the href. Blank
        /// text writes nothing.
        /// </summary>
        public void WriteLink(string text)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new WriteChatLinkDelegate(this.WriteLink), new object[] { text });
                return;
            }
            string html;
            string appended = text.Trim();

            if (appended.Length > 0)
            {
                if (appended[appended.Length - 1] != '/' && appended.IndexOf("?") < 0)
                {
                    appended += "/";
                }

                lock (allowedLinks)
                {
                    allowedLinks.Add(appended);
                }

                string encodedLink = HttpUtility.HtmlEncode(appended);
                html = "<span class=\"adminMessages adminStandard\"><a href=\"" + encodedLink + "\">" + encodedLink + "</a></span><div class=\"clear\"></div>";

                Console.WriteLine(html);
                AddMessage(html);
            }
        }

        /// <summary>
        /// Adds a public-room customer on the UI thread. Before adding, it compares the customer's
        /// Token with every listed customer; a new token is appended and logged under both username
        /// and nickname.
        /// </summary>
        public void AddCustomer(Common.Chat.SysCustomer cust)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new AddCustomerDelegate(this.AddCustomer), new object[] { cust });
                return;
            }

            lock (userListPublic)
            {
                foreach (Common.Chat.SysCustomer customerTemp in userListPublic)
                {
                    if (cust.Token == customerTemp.Token)
                    {
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("AddCustomer username -  existing user so remove {0}", customerTemp.Username));
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("AddCustomer nickname -  existing user so remove {0}", customerTemp.NickName));
                        userListPublic.Remove(cust);
                        return;
                    }
                }

                userListPublic.Add(cust);
                ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("AddCustomer -  Latest user so add {0}", cust.Username));
                ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("AddCustomer nickname -  Latest user so add {0}", cust.NickName));
                return;
            }
        }
        /// <summary>
        /// Removes the first public customer with this token. Returning straight after Remove stops
        /// the foreach from continuing over a changed collection, and an unknown token does
        /// nothing.
        /// </summary>
        public void RemoveCustomer(int token)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new RemoveCustomerDelegate(this.RemoveCustomer), new object[] { token });
                return;
            }

            lock (userListPublic)
            {
                foreach (Common.Chat.SysCustomer cust in userListPublic)
                {
                    if (cust.Token == token)
                    {
                        userListPublic.Remove(cust);
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("RemoveCustomer - {0}", cust.NickName));
                        return;
                    }
                }
            }

        }

        /// <summary>
        /// Swaps the public list into CustomerListView. The sort set in the constructor stays with
        /// the collection's default view.
        /// </summary>
        public void ShowPublicUserList()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ShowPublicUserListDelegate(this.ShowPublicUserList));
                return;
            }

            lock (userListPublic)
            {
                CustomerListView.ItemsSource = userListPublic;
                ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("ShowPublicUserList - called and added to CustomerListview.ItemSource"));
            }
        }

        /// <summary>
        /// Empties the show and group lists, leaving the public list and the current ItemsSource as
        /// they are.
        /// </summary>
        public void ClearShowUserLists()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ClearShowUsersListsDelegate(this.ClearShowUserLists));
                return;
            }

            lock (this.userListShow)
            {
                this.userListShow.Clear();
            }

            lock (this.userListGroup)
            {
                this.userListGroup.Clear();
            }
            ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("ClearShowUserLists - removed all users from userListShow and userListGroup"));

        }

        /// <summary>
        /// Group-show counterpart of AddCustomer. A customer whose token is already listed is
        /// ignored; otherwise the customer is appended.
        /// </summary>
        public void AddGroupCustomer(Common.Chat.SysCustomer cust)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new AddGroupCustomerDelegate(this.AddGroupCustomer), new object[] { cust });
                return;
            }

            lock (userListGroup)
            {
                foreach (Common.Chat.SysCustomer customerTemp in userListGroup)
                {
                    if (cust.Token == customerTemp.Token)
                    {
                        return;
                    }
                }

                userListGroup.Add(cust);
                ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("AddGroupCustomer -  Latest user so add {0}", cust.NickName));
                return;
            }
        }
        /// <summary>
        /// Removes by token and returns right after the change, as RemoveCustomer does.
        /// </summary>
        public void RemoveGroupCustomer(int token)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new RemoveGroupCustomerDelegate(this.RemoveGroupCustomer), new object[] { token });
                return;
            }

            lock (userListGroup)
            {
                foreach (Common.Chat.SysCustomer cust in userListGroup)
                {
                    if (cust.Token == token)
                    {
                        userListGroup.Remove(cust);
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("RemoveGroupCustomer - {0}", cust.NickName));
                        return;
                    }
                }
            }

        }
        /// <summary>
        /// Swaps the group list into CustomerListView, keeping its sorted view.
        /// </summary>
        public void ShowGroupUserList()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ShowGroupUserListDelegate(this.ShowGroupUserList));
                return;
            }

            lock (userListGroup)
            {
                CustomerListView.ItemsSource = userListGroup;
                ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("showGroupUserList - called and added to CustomerListview.ItemSource"));
            }
        }

        /// <summary>
        /// Adds to the private-show list unless a customer with the same Token is already in it.
        /// </summary>
        public void AddShowCustomer(Common.Chat.SysCustomer cust)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new AddShowCustomerDelegate(this.AddShowCustomer), new object[] { cust });
                return;
            }

            lock (userListShow)
            {
                foreach (Common.Chat.SysCustomer customerTemp in userListShow)
                {
                    if (cust.Token == customerTemp.Token)
                    {
                        return;
                    }
                }

                userListShow.Add(cust);
                ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("AddShowCustomer -  Added user {0}", cust.Username));
                return;
            }
        }
        /// <summary>
        /// Removes the first show customer with this token and returns immediately after.
        /// </summary>
        public void RemoveShowCustomer(int token)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new RemoveShowCustomerDelegate(this.RemoveShowCustomer), new object[] { token });
                return;
            }

            lock (userListShow)
            {
                foreach (Common.Chat.SysCustomer cust in userListShow)
                {
                    if (cust.Token == token)
                    {
                        userListShow.Remove(cust);
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("RemoveShowCustomer - {0}", cust.NickName));
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Swaps the show list into CustomerListView, keeping its sorted view.
        /// </summary>
        public void ShowShowUserList()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ShowShowUserListDelegate(this.ShowShowUserList));
                return;
            }

            lock (userListShow)
            {
                CustomerListView.ItemsSource = userListShow;
                ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("showShowUserList - called and added to CustomerListview.ItemSource"));
            }
        }


        /// <summary>
        /// Calls UpdateTimeleft on each show customer while holding the list's lock.
        /// </summary>
        public void UpdateInShowTimeleft()
        {
            lock (userListShow)
            {
                foreach (Common.Chat.SysCustomer customer in userListShow)
                {
                    customer.UpdateTimeleft();
                }
            }
        }

        /// <summary>
        /// Sets the remaining seconds and timer visibility for the show customer with this token.
        /// Tokens not in the show list are ignored.
        /// </summary>
        public void SetCustomerTimeleft(int token, int seconds, bool showTimer)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new SetCustomerTimeLeftDelegate(this.SetCustomerTimeleft), new object[] { token, seconds, showTimer });
                return;
            }

            lock (userListShow)
            {
                foreach (Common.Chat.SysCustomer customer in userListShow)
                {
                    if (customer.Token == token)
                    {
                        customer.SecondsRemaining = seconds;
                        customer.IsInShowTimer = showTimer;
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("SetCustomerTimeleft - Token: {0} User: {1} Timer: {2}seconds", customer.Token, customer.Username, seconds));
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Sets whether the customer with this token shows the cam-to-cam control. Only the show
        /// list is searched.
        /// </summary>
        public void SetCam2CamButton(int token, bool showCam2Cam)
        {
            lock (userListShow)
            {
                foreach (Common.Chat.SysCustomer customer in userListShow)
                {
                    if (customer.Token == token)
                    {
                        customer.IsOnCam2Cam = showCam2Cam;
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("SetCam2CamButton - Token: {0} User: {1} has been set to {2} CustomerID {3}"
                            , customer.Token, customer.Username, showCam2Cam.ToString(), customer.UserId));
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Marks as having a note the show customer whose token, compared as text, equals the
        /// argument, so "42" matches Token 42. It then refreshes the list so the note icon appears.
        /// </summary>
        public void UpdateCustomerInListView(string token)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new AddCustomerNoteDelegate(this.UpdateCustomerInListView), new object[] { token });
                return;
            }

            lock (userListShow)
            {
                foreach (Common.Chat.SysCustomer customer in userListShow)
                {
                    if (token == customer.Token.ToString())
                    {
                        customer.HasNote = true;
                        this.CustomerListView.Items.Refresh();
                        ErrorManager.LogMessage((int)LogLevels.DEBUG, String.Format("UpdateCustomerInListView - Customer {0} has a note, update the userlist with note icon.", customer.Username));
                        return;
                    }
                }
            }

        }

        /// <summary>
        /// Enables the device for one customer through the app, then records the customer in the
        /// device user list. The shown name is the username during a show and the nickname
        /// otherwise, matching how names appear in chat. An entry already present under either name
        /// is not added again. ItemsSource is assigned on every call, so the view is bound even on
        /// first use.
        /// </summary>
        public void EnableKiirooForUser(SysCustomer customer)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new AddKiirooCustomerDelegate(this.EnableKiirooForUser), new object[] { customer });
                return;
            }
            app.EnableKiirooUser(customer);
            string userName = customer.NickName;
            if (app.IsOnShow) { userName = customer.Username; }
            lock (userListKiiroo)
            {
                bool exists = false;
                foreach (KiirooUser kiiroo in userListKiiroo)
                {
                    if (kiiroo.KiirooUsername == customer.NickName || kiiroo.KiirooUsername == customer.Username)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists) userListKiiroo.Add(new KiirooUser() { KiirooUsername = userName });
            }
            ListViewKiirooUsers.ItemsSource = userListKiiroo;
        }

        /// <summary>
        /// X button handler on a row of the device list, where the button's DataContext is the
        /// row's item. The first entry with that name is removed, and the loop breaks at once
        /// rather than enumerating a changed collection. The app then disables the device for that
        /// name even if no row matched.
        /// </summary>
        private void RemoveKiirooUser(object sender, RoutedEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new RemoveKiirooCustomerDelegate(this.RemoveKiirooUser), new object[] { sender, e });
                return;
            }

            Button _sender = sender as Button;
            KiirooUser _kUser = _sender.DataContext as KiirooUser;

            lock (userListKiiroo)
            {
                foreach (KiirooUser user in userListKiiroo)
                {

                    if (user.KiirooUsername == _kUser.KiirooUsername)
                    {
                        userListKiiroo.Remove(user);
                        break;
                    }
                }
                app.DisableKiirooUser(_kUser.KiirooUsername);
            }
        }


      

        /// <summary>
        /// Saves the window geometry, then asks for confirmation unless normalExit is false. When
        /// the window is maximized, RestoreBounds is stored, so the next start sets a normal size
        /// and then maximizes instead of saving the full-screen size. On exit a broadcasting
        /// performer is logged out, otherwise settings are saved, and in both cases Current_Exit is
        /// attached for application shutdown. Answering No cancels the close.
        /// </summary>
        private void WindowClosing_Click(object sender, CancelEventArgs e)
        {
            // Save size and location restore them if maximized when we open app
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                Properties.Settings.Default.Top = this.RestoreBounds.Top;
                Properties.Settings.Default.Left = this.RestoreBounds.Left;
                Properties.Settings.Default.Height = this.RestoreBounds.Height;
                Properties.Settings.Default.Width = this.RestoreBounds.Width;
                Properties.Settings.Default.Maximized = true;
            }
            else
            {
                Properties.Settings.Default.Top = this.Top;
                Properties.Settings.Default.Left = this.Left;
                Properties.Settings.Default.Height = this.Height;
                Properties.Settings.Default.Width = this.Width;
                Properties.Settings.Default.Maximized = false;
            }
            Properties.Settings.Default.Save();
            
            if (normalExit)
            {
                string message = "Are you sure you want to Exit?\nThis application will shutdown!";
                string caption = "ValroTor Performer Application";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Question;

                if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
                {
                    e.Cancel = false;
                    if (app.IsOnChat) // performer is currently broadcasting, log out and close app
                    {
                        Console.WriteLine("Exit occured WHILE BROADCASTING");
                        app.Logout();
                        Application.Current.Exit += new ExitEventHandler(Current_Exit);
                    }
                    else // performer is not broadcasting, close app
                    {
                        Console.WriteLine("Exit occured NOT BROADCASTING!");
                        this.app.SaveSettings();
                        Application.Current.Exit += new ExitEventHandler(Current_Exit);
                    }
                }
                else
                {
                    e.Cancel = true;
                }
            }
            else
            {
                if (app.IsOnChat) // performer is currently broadcasting, log out and close app
                {
                    Console.WriteLine("Exit occured WHILE BROADCASTING");
                    app.Logout();
                    Application.Current.Exit += new ExitEventHandler(Current_Exit);
                }
                else // performer is not broadcasting, close app
                {
                    Console.WriteLine("Exit occured NOT BROADCASTING!");
                    this.app.SaveSettings();
                    Application.Current.Exit += new ExitEventHandler(Current_Exit);
                }
            }
        }

        /// <summary>
        /// Kill ends the process at once when the application exits, including any remaining
        /// foreground threads.
        /// </summary>
        public void Current_Exit(object sender, ExitEventArgs e)
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
      

        /// <summary>
        /// After confirmation, logs out and immediately starts a new login, so the process keeps
        /// running.
        /// </summary>
        private void MenuItemLogout_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to Exit?\nYou will be logged out!";
            string caption = "ValroTor Performer Application";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;

            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                Console.WriteLine("Exit occured from MenuItemLogout_Click()");
                this.app.Logout();
                this.app.Login();
            }
        }

        /// <summary>
        /// Goes through Close so that WindowClosing_Click's confirmation and cleanup apply.
        /// </summary>
        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MenuItemDocumentation_Click(object sender, RoutedEventArgs e)
        {
            string url = ChatUtil.GetStudioHttpDomain() + "/broadcasters/documentation.php?a=viewArea&areaID=115";
            Internet.OpenURL(url, false);
        }

        /// <summary>
        /// Only a false result from CheckWebVersion shows an error here.
        /// </summary>
        private void MenuItemUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!this.app.CheckWebVersion(true, true))
            {
                StandardDialogs.ShowError("Update Version check failed. Please try again another time.", "Update check");
            }
        }
        /// <summary>
        /// The About form is shown modally and disposed once it closes.
        /// </summary>
        private void MenuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutForm form = new AboutForm(null);
            form.AddText("Credits to famfamfam.com for their free to use icons:");
            form.AddLink("http://www.famfamfam.com/lab/icons/silk/");
            form.ShowDialog();
            form.Dispose();
        }

        /// <summary>
        /// Toggles the microphone, using app.AudioMuted as the current state.
        /// audioWasMutedBeforeShow follows the performer's choice, the slider is dimmed and
        /// disabled while muted, and the button content switches between the Mute and Unmute
        /// resources. UpdateMainFormProperties then applies the change.
        /// </summary>
        private void MuteToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this.app.AudioMuted)
            {
                this.MuteMicButton.Content = FindResource("Mute");
                this.app.audioWasMutedBeforeShow = true;
                this.app.AudioMuted = true;
                this.MicSlider.Opacity = 0.3;
                this.MicSlider.IsEnabled = false;
                app.UpdateMainFormProperties();
            }
            else
            {
                this.MuteMicButton.Content = FindResource("Unmute");
                this.app.audioWasMutedBeforeShow = false;
                this.app.AudioMuted = false;
                this.MicSlider.Opacity = 1;
                this.MicSlider.IsEnabled = true;
                app.UpdateMainFormProperties();
            }
        }

        /// <summary>
        /// Convert.ToInt32 rounds halves to even, so a slider value of 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private void MicSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.app.AudioLevel = Convert.ToInt32(this.MicSlider.Value);
        }

        private void AudioVideoSettingButton_Click(object sender, RoutedEventArgs e)
        {
            app.ShowAudioVideoSettingsForm();
        }

        private void ChangeRateButton_Click(object sender, RoutedEventArgs e)
        {
            app.ChooseLoginType();
        }

        /// <summary>
        /// Closes the emoji popup before the app sends the chat box text.
        /// </summary>
        private void SendChatButton_Click(object sender, RoutedEventArgs e)
        {
            EmojiButton.IsChecked = false;
            this.app.HandlePerformerChatMessageRequest();
        }

        private void StartChatButton_Click(object sender, RoutedEventArgs e)
        {
            app.ToggleChatSpecial();
        }

        private void StartBreakButton_Click(object sender, RoutedEventArgs e)
        {
            this.app.ToggleBreak();
        }

        private void StartFakeShowButton_Click(object sender, RoutedEventArgs e)
        {
            app.ToggleFakeShow();
        }

        private void StartPartyButton_Click(object sender, RoutedEventArgs e)
        {
            app.ToggleParty();
        }

        /// <summary>
        /// Starting a group show needs no confirmation, but ending one does, because pledged
        /// credits are returned to customers.
        /// </summary>
        private void StartGroupButton_Click(object sender, RoutedEventArgs e)
        {
            if (app.IsOnGroup)
            {
                string message = "Are you sure you want to end the group show? Any credits that have been pledged will be returned to the customers if you end now.";
                string caption = "End Group Show?";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Question;
                if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
                {
                    this.app.ToggleGroupChat();
                }
            }
            else 
            {
                this.app.ToggleGroupChat();
            }
        }
        /// <summary>
        /// Unlike the toggle button, this always asks first and also clears the room topic after
        /// ending the show.
        /// </summary>
        private void CancelGroupShowButton_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to end the group show? Any credits that have been pledged will be returned to the customers if you end now.";
            string caption = "End Group Show?";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;
            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                this.app.ToggleGroupChat();
                this.app.SetTopic("");
            }
        }

        private void GroupShowButton_Click(object sender, RoutedEventArgs e)
        {
            app.TakeMoneyAndRun();
        }

        private void ResetParty_Click(object sender, RoutedEventArgs e)
        {
            this.app.ResetPartyCredits();
        }

        /// <summary>
        /// An empty topic box sends nothing; clearing the topic goes through ClearTopic_Click
        /// instead.
        /// </summary>
        private void SetTopic_Click(object sender, RoutedEventArgs e)
        {
            if (this.roomTopicLabel.Text != "")
            {
                this.app.SetTopic(this.roomTopicLabel.Text);
            }
        }

        /// <summary>
        /// Clears the box only when the app accepted the empty topic and its topic field is empty
        /// too. The grey foreground marks the cleared state.
        /// </summary>
        private void ClearTopic_Click(object sender, RoutedEventArgs e)
        {
            if (this.roomTopicLabel.Text == "")
            {
                return;
            }

            bool success = this.app.SetTopic("");
            if (success == true && this.app.topic == "")
            {
                this.roomTopicLabel.Text = "";
                this.roomTopicLabel.Foreground = Brushes.DarkGray;
            }
        }

        private void MonitorAlert_Click(object sender, RoutedEventArgs e)
        {
            this.app.MonitorAlert();
        }

        private void InShowButton_Click(object sender, RoutedEventArgs e)
        {
            this.app.PerformerEndShow();
        }

        /// <summary>
        /// Shows the hidden message tab and selects it, with the username filled in. Subject and
        /// body keep whatever text was left there.
        /// </summary>
        private void HandleMessageTab(Common.Chat.SysCustomer clickedUser)
        {
            this.MessageTabUserName.Text = clickedUser.Username;
            MessageTab.Visibility = Visibility.Visible;
            TabViewer.SelectedItem = MessageTab;
        }
        private void MessageTabCancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.MessageTabSubject.Text = "";
            this.MessageTabMessage.Text = "";
            this.MessageTab.Visibility = Visibility.Hidden;
            this.TabViewer.SelectedItem = this.StatsTab;
            this.MessageClickedUser = null;
        }
        /// <summary>
        /// Checks username, subject and body in that order and shows only the first error, then
        /// sends through the web service. Only a successful send writes a system line and resets
        /// and hides the tab, so a failed send leaves the text for another try. The recipient is
        /// MessageClickedUser, not the text in the username box.
        /// </summary>
        private void MessageTabSendButton_Click(object sender, RoutedEventArgs e)
        {
            bool send = false;
            string subject = this.MessageTabSubject.Text;
            string message = this.MessageTabMessage.Text;

            if (this.MessageTabUserName.Text.CompareTo("") == 0)
            {
                StandardDialogs.ShowError("The screen name text box cannot be empty.", "Missing Screen Name");
            }
            else if (this.MessageTabSubject.Text.CompareTo("") == 0)
            {
                StandardDialogs.ShowError("You need to enter a subject for this message before sending the message.", "Missing Subject");
            }
            else if (this.MessageTabMessage.Text.CompareTo("") == 0)
            {
                StandardDialogs.ShowError("You need to enter a message before sending the message.", "Missing Message");
            }
            else
            {
                send = Common.Chat.WebServices.SendMessage(this.app.Performer, this.MessageClickedUser, subject, message);
            }


            if (send)
            {
              this.WriteSystemMessage("Message Sent to " + this.MessageClickedUser.Username + ".");
              this.MessageTabSubject.Text = "";
              this.MessageTabMessage.Text = "";
              this.MessageTab.Visibility = Visibility.Hidden;
              this.TabViewer.SelectedItem = this.StatsTab;
              this.MessageClickedUser = null;
            }
        }
        /// <summary>
        /// Fills the notes tab from a fetched profile: eleven label and value rows go into the
        /// grid, along with the headers and the editable note, and the tab is then shown and
        /// selected. Callers set NotesClickedUser and CustomerNotesBefore first.
        /// </summary>
        public void LoadNotesTab(Common.Chat.WebServices.CustomerBioProfile bio)
        {
            List<NoteTabItems> items = new List<NoteTabItems>();
            items.Add(new NoteTabItems("Name:", bio.name));
            items.Add(new NoteTabItems("Birthday:", bio.birthdate));
            items.Add(new NoteTabItems("Gender:", bio.gender));
            items.Add(new NoteTabItems("Orientation:", bio.orientation));
            items.Add(new NoteTabItems("Physical:", bio.physical));
            items.Add(new NoteTabItems("Likes:", bio.likes));
            items.Add(new NoteTabItems("Location:", bio.location));
            items.Add(new NoteTabItems("Relationship:", bio.relationship));
            items.Add(new NoteTabItems("Ethnicity:", bio.ethnicity));
            items.Add(new NoteTabItems("Languages:", bio.languages));
            items.Add(new NoteTabItems("WebCam", bio.webcam));

            NotesDataGrid.ItemsSource = items;
            NotesTabUserName.Content = "Bio Profile For: " + (bio.screenName);
            NotesModified.Content = ("Modified: " + (bio.dateModified));
            NotesCreated.Content = ("Created: " + (bio.dateCreated));
            NotesText.Text = bio.note;
            this.NotesTab.Visibility = Visibility.Visible;
            this.TabViewer.SelectedItem = this.NotesTab;

        }


        /// <summary>
        /// Only clears the editor; nothing reaches the server until Save.
        /// </summary>
        private void NotesTabEraseButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.NotesText.Text != "")
            {
                string message = "Are you sure you want erase the notes?";
                string caption = "Notes and Bio";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Question;
                if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
                {
                    this.NotesText.Text = "";
                }
            }
        }

        /// <summary>
        /// Compares the trimmed editor text with the note as loaded, and if they differ the
        /// performer must confirm discarding the changes. A loaded "hi" and an editor holding "hi
        /// " match after trimming, so the tab closes without asking.
        /// </summary>
        private void NotesTabCloseButton_Click(object sender, RoutedEventArgs e)
        {
            string newNotes = this.NotesText.Text.Trim();

            if (newNotes != this.CustomerNotesBefore)
            {
                string message = "Are you sure you want close without saving changes made to the notes?";
                string caption = "Notes and Bio";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Question;
                if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
                {
                    this.NotesTab.Visibility = Visibility.Hidden;
                    this.TabViewer.SelectedItem = this.StatsTab;
                    this.NotesClickedUser = null;
                }
                else { return; }

            }
            else
            {
                this.NotesTab.Visibility = Visibility.Hidden;
                this.TabViewer.SelectedItem = this.StatsTab;
                this.NotesClickedUser = null;
            }
        }

        /// <summary>
        /// Saves only when the trimmed note differs from the loaded one. The note is stored under
        /// the username during a show and the nickname otherwise, falling back to the username when
        /// the nickname is empty. On success the performer's CustNoteList, keyed in lower case,
        /// gains the name for a non-empty note and loses it for an empty one, so saving "" for Ann
        /// removes "ann". The tab then closes and the note icon updates; a failed save keeps the
        /// tab open.
        /// </summary>
        private void NotesTabSaveButton_Click(object sender, RoutedEventArgs e)
        {
            
            string newNotes = this.NotesText.Text.Trim();
            string name = app.IsOnShow ? this.NotesClickedUser.Username : this.NotesClickedUser.NickName;
             if (NotesClickedUser.NickName == null || NotesClickedUser.NickName == "")
                        {
                            name = this.NotesClickedUser.Username;
                        }
        
            if (newNotes != this.CustomerNotesBefore)
            {
                if (this.SaveComment(this.NotesClickedUser, name))
                {
                    bool hasNote = app.Performer.CustNoteList.Contains(name.ToLower());

                    bool IsHavingNote = newNotes.Length > 0;
                    if (IsHavingNote)
                    {
                        if (!hasNote)
                        {
                            app.Performer.CustNoteList.Add(name.ToLower());
                        }
                    }
                    else
                    {
                        if (hasNote)
                        {
                            app.Performer.CustNoteList.Remove(name.ToLower());
                        }
                    }

                    this.NotesTab.Visibility = Visibility.Hidden;
                    this.TabViewer.SelectedItem = this.StatsTab;

                    UpdateCustomerInListView(IsHavingNote);
                    this.NotesClickedUser = null;
                }
            }
            else
            {
                this.NotesTab.Visibility = Visibility.Hidden;
                this.TabViewer.SelectedItem = this.StatsTab;
                this.NotesClickedUser = null;
            }
        }
        /// <summary>
        /// Sets HasNote on the customer being edited and refreshes the list view so the icon
        /// matches.
        /// </summary>
        private void UpdateCustomerInListView(bool hasComment)
        {
            Common.Chat.SysCustomer cust = this.NotesClickedUser;

            lock (this.CustomerListView)
            {
                if (cust != null && cust != null)
                {
                    cust.HasNote = hasComment;
                    this.CustomerListView.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Sends the trimmed editor text to the web service, logs the outcome, and on failure shows
        /// the error text in a dialog. The returned flag decides whether the caller closes the tab.
        /// </summary>
        private bool SaveComment(Common.Chat.SysCustomer user, string name)
        {
            string errorMessage;
            bool success = false;
            success = Common.Chat.WebServices.SaveNote(
                this.App.Performer.Id,
                user.UserId,
                name,
                this.NotesText.Text.Trim(),
              this.App.Performer.WebserviceKey,
                out errorMessage);
            if (success)
            {
                ErrorManager.LogMessage((int)LogLevels.ACTION, this.logHeader + "Comment for customer " + name + " (" + user.UserId + ") saved successfully.");

            }
            else
            {
                ErrorManager.LogError((int)LogLevels.ERROR, this.errHeader + "Couldn't save comment for customer " + name + " (" + user.UserId + "). Error message: " + errorMessage);
                string message = "Failed to save user note.\nError message: " + errorMessage;
                string caption = "Error saving";
                MessageBoxButton buttons = MessageBoxButton.OK;
                MessageBoxImage icon = MessageBoxImage.Question;
                MessageBox.Show(message, caption, buttons, icon);
            }
            return success;
        }


        /// <summary>
        /// Opens the button's context menu below it on a left click, so the offer options can be
        /// reached without a right click.
        /// </summary>
        private void ShowOffersButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
            (sender as Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;
        }

        private void AllowOffersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.app.ToggleNegotiations();
        }

        private void ShowOfferMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.app.ToggleVerboseNegotiations();
        }

        /// <summary>
        /// Reads the chosen size from SelectedItem.ToString, which for a ComboBoxItem gives the
        /// type name, a colon, a space and the content, as in
        /// "System.Windows.Controls.ComboBoxItem: 14". The second space-separated token, 14, is the
        /// size. The Text fallback is replaced whenever an item is selected.
        /// </summary>
        private void comboBoxFontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string newSize = comboBoxFontSize.Text;
            if (comboBoxFontSize.SelectedItem != null)
            {
                string itemText = (sender as ComboBox).SelectedItem.ToString();
                string[] sizeArray = itemText.Split(new char[] { ' ' });
                int count = 0;
                foreach (string sz in sizeArray)
                {
                    count++;
                    if (count == 2)
                    {
                        newSize = sz;
                    }
                }
                this.ChangeFontSize(Convert.ToInt32(newSize));
            }
        }
        /// <summary>
        /// Ignored until login has succeeded. With tip animation on, the page's setFontSize script
        /// takes the size; otherwise FontSize is set, which rebuilds the chat through
        /// RefreshMessages.
        /// </summary>
        private void ChangeFontSize(int size)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new FontSizeDelegate(this.ChangeFontSize), new object[] { size });
                return;
            }
            if (this.app.loginSuccessful)
            {
                if (app.AllowTipAnimation)
                {
                    try
                    {
                        webBrowserChat.InvokeScript("setFontSize", new Object[] { size });
                        Console.WriteLine("**** ChangeFontSize - JS function call ****");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error Changing the Font Size in the data text on the WebBrowser -- " + ex.Message);
                    }
                }
                else { this.FontSize = size; }
            }
        }
        /// <summary>
        /// Opens the room options menu below the button on a left click, as the offers button does.
        /// </summary>
        private void RoomOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = sender as Button;
            (sender as Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;

        }

        private void BlockBasicUserChat_Click(object sender, RoutedEventArgs e)
        {
            this.app.BlockBasicChat();
        }

        private void BlockGuestUserChat_Click(object sender, RoutedEventArgs e)
        {
            this.app.BlockGuestChat();
        }

        private void ViewVideoOnSite_Click(object sender, RoutedEventArgs e)
        {
            app.AllowVideoOnSite();
        }
        private void BlockPaidWhispers_Click(object sender, RoutedEventArgs e)
        {
            this.app.BlockPaidWhisper();
        }
        private void BlockVIPWhispers_Click(object sender, RoutedEventArgs e)
        {
            this.app.BlockVIPWhisper();
        }
        private void BlockFCWhispers_Click(object sender, RoutedEventArgs e)
        {
            this.app.BlockFCWhisper();
        }
        /// <summary>
        /// Builds the whisper prefix for the customer under the last right-click, using the same
        /// name rules as a double-click: Monitor for studio accounts, the username during a show
        /// and the nickname otherwise. Exceptions from the text box are swallowed.
        /// </summary>
        private void WhisperMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string name = "";
            try
            {
                if (wbclickedUser != null)
                {
                    if (wbclickedUser.Type == "studio")
                    {
                        name = "Monitor";
                    }
                    else
                    {
                        name = app.IsOnShow ? wbclickedUser.Username : wbclickedUser.NickName;
                    }
                    if (name.Length > 0)
                    {
                        this.chatTextBox.Text = "/" + name + " ";
                        this.chatTextBox.Focus();
                        this.chatTextBox.SelectionStart = this.chatTextBox.Text.Length;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Loads notes for the right-clicked customer, with the same fetch and failure handling as
        /// the notes command.
        /// </summary>
        private void NotesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            NotesClickedUser = wbclickedUser;

            Common.Chat.WebServices.CustomerBioProfile bio;
            string error;
            bool success = Common.Chat.WebServices.GetUserProfile(this.App.Performer.Id, NotesClickedUser.UserId,
                    NotesClickedUser.Username, this.App.Performer.WebserviceKey, out bio, out error);
            if (!success)
            {
                StandardDialogs.ShowWarning("Failed to retrieve customer information\nError message: " + error, "Error loading");
                return;
            }

            CustomerNotesBefore = bio.note;
            LoadNotesTab(bio);
        }

        /// <summary>
        /// Opens the message tab for the right-clicked customer.
        /// </summary>
        private void SendMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MessageClickedUser = wbclickedUser;
            HandleMessageTab(MessageClickedUser);
        }

        /// <summary>
        /// Moderation from the chat menu mirrors the command classes but acts on wbclickedUser.
        /// SetUserWebBrowserControls enables these items only for that user's type and permissions.
        /// </summary>
        private void IgnoreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to Ignore " + wbclickedUser.NickName + "?";
            string caption = "Confirm Ignore?";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;
            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                this.app.IgnoreUser(wbclickedUser);
            }
        }

        private void SilenceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to Silence " + wbclickedUser.NickName + "?";
            string caption = "Confirm Silence?";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;
            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                this.app.BootUser(wbclickedUser, MessageTypes.AdminSilence.WARN);
            }
        }

        private void EjectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to Eject " + wbclickedUser.NickName + "?";
            string caption = "Confirm Eject?";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;
            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                this.app.BootUser(wbclickedUser, MessageTypes.AdminBoot.WARN);
            }
        }

        private void BanMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to Ban " + wbclickedUser.NickName + "?";
            string caption = "Confirm Ban?";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;
            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                this.app.BootUser(wbclickedUser, MessageTypes.AdminBoot.RESTRICT);
            }
        }

        /// <summary>
        /// Copies the text before "(whisper):" when present, else the text before the first colon,
        /// so "Ann: hi" gives "Ann" and "Ann (whisper): hi" gives "Ann ". Nothing is copied when
        /// the line has no colon.
        /// </summary>
        private void CopyUsernameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int index = -1;
            if (clickedText == "")
            {
                return;
            }
            if ((index = clickedText.IndexOf(":")) < 0)
            {
                return;
            }

            int whisperIndex = clickedText.IndexOf("(whisper):");
            Clipboard.SetDataObject(clickedText.Substring(0, (whisperIndex > 0) ? whisperIndex : index));
        }

        /// <summary>
        /// Copies everything after the first colon, including the leading space, so "Ann: hi" gives
        /// " hi".
        /// </summary>
        private void CopyMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int index = -1;
            if (clickedText == "")
            {
                return;
            }
            if ((index = clickedText.IndexOf(":")) < 0)
            {

                return;
            }

            Clipboard.SetDataObject(clickedText.Substring(index + 1, clickedText.Length - index - 1));

        }

        /// <summary>
        /// Copies the whole line as trimmed and stored by GetNameFromText.
        /// </summary>
        private void CopyUserAndMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (clickedText == "")
            {
                return;
            }

            Clipboard.SetDataObject(clickedText);
        }

        /* QuickMessage This function opens Quickemssage configuration window.*/
        private void menuQMConfigure_Click(object sender, RoutedEventArgs e)
        {
            this.app.ConfigureQuickMessage();
            return;
        }

        /* QuickMessage This function sets the display message if the button is set and sends the quickmessage configure window if its not.*/
        private void QuickMessageToolBar_Click(object sender, RoutedEventArgs e)
        {
            // Toolbar buttons and menu items use the same sentinel check. sender is cast to Button
            // here and to MenuItem in QuickMessageMenu_Click, so each handler must stay attached
            // to its own control type.
            if ((string)((System.Windows.Controls.Button)sender).ToolTip != "No chat message assigned.")
                this.app.UseQuickMessage((string)((System.Windows.Controls.Button)sender).ToolTip);
            else
            {
                string message = "No custom message set for this item. \n Would you like to create one now?";
                string caption = "Quick Message Error";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Question;

                if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
                {
                    app.ConfigureQuickMessage();
                }
            }
        }

        /* QuickMessage This function sets the display message if the button is set and sends the quickmessage configure window if its not.*/
        private void QuickMessageMenu_Click(object sender, RoutedEventArgs e)
        {
            if ((string)((System.Windows.Controls.MenuItem)sender).ToolTip != "No chat message assigned.")
                app.UseQuickMessage((string)((System.Windows.Controls.MenuItem)sender).ToolTip);
            else
            {
                string message = "No custom message set for this item. \n Would you like to create one now?";
                string caption = "Quick Message Error";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                MessageBoxImage icon = MessageBoxImage.Question;

                if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
                {
                    app.ConfigureQuickMessage();
                }
            }
        }

        /// <summary>
        /// Each device menu item passes its own fixed value to ToggleInteractiveDevice; the values
        /// 1, 2, 4 and 8 are distinct bits.
        /// </summary>
        private void ShockSpotDevice_Click(object sender, RoutedEventArgs e)
        {
            app.ToggleInteractiveDevice(1);
        }
        private void OnyxDevice_Click(object sender, RoutedEventArgs e)
        {
            app.ToggleInteractiveDevice(2);
        }
        private void PearlDevice_Click(object sender, RoutedEventArgs e)
        {
            app.ToggleInteractiveDevice(4);
        }
        private void OhMiBodDevice_Click(object sender, RoutedEventArgs e)
        {
            app.ToggleInteractiveDevice(8);
        }
        private void FeelAppDevice_Click(object sender, RoutedEventArgs e)
        {
            app.EnableFeelAppClick();
        }
        private void ConnectFeelAppDevice_Click(object sender, RoutedEventArgs e)
        {
            app.ConnectFeelAppClick();
        }
        /// <summary>
        /// The app enables the device for everyone; the list view here is only refreshed, not
        /// filled.
        /// </summary>
        private void KiirooEnableAll_Click(object sender, RoutedEventArgs e)
        {
            app.EnableKiirooForAll();
            ListViewKiirooUsers.Items.Refresh();
        }
        /// <summary>
        /// Clears the shown names before the app disconnects every device user.
        /// </summary>
        private void KiirooDisconnectAll_Click(object sender, RoutedEventArgs e)
        {
            lock (ListViewKiirooUsers)
            {
                userListKiiroo.Clear();
            }
            app.DisableKiirooForAll();
            ListViewKiirooUsers.Items.Refresh();
        }

        /// <summary>
        /// After confirmation, clearing goes through app.ClearChatHistory rather than calling
        /// ClearMessages directly.
        /// </summary>
        private void ClearChat_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to clear the chat messages area?";
            string caption = "Clear Chat Messages";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;
            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                app.ClearChatHistory();
            }
        }

        /// <summary>
        /// Runs on PreviewMouseDown of a customer row but acts only when the pressed element sits
        /// directly inside a Button, and then toggles that customer's video. Errors, such as row
        /// content that is not a customer, are swallowed.
        /// </summary>
        private void Cam2camButton_Click(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement pressedElement = (FrameworkElement)(e.OriginalSource);
           if(pressedElement.Parent is Button)
           {
            Common.Chat.SysCustomer clickedUser = null;
            try
            {
                var item = sender as ListViewItem;
                lock (CustomerListView)
                {
                    clickedUser = ((Common.Chat.SysCustomer)item.Content);
                }
                if (clickedUser != null)
                {                   
                  this.ToggleCustomerVideo(clickedUser.UserId);   
                }
            }
            catch { }
           }

        }

        /// <summary>
        /// Flips the current viewing state: if the app is already viewing this customer, the video
        /// is turned off, otherwise it is turned on.
        /// </summary>
        private void ToggleCustomerVideo(int custId)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ToggleCustomerVideoDelegate(this.ToggleCustomerVideo), new object[] { custId });
                return;
            }

            bool showVideo = !this.app.IsViewingCustomer(custId);
            this.app.ShowCustomerVideo(custId, showVideo);
        }

        /// <summary>
        /// A double-click on a customer row acts on the Name of the clicked element. "Username"
        /// whispers the customer (Monitor for studio accounts, the username during a show, the
        /// nickname otherwise). "Usernote" fetches the profile and opens the notes tab. Any other
        /// element does nothing, and all exceptions are swallowed.
        /// </summary>
        private void ListViewItem_DblClick(object sender, MouseButtonEventArgs e)
        {
            Common.Chat.SysCustomer clickedUser = null;
            try
            {
                var item = sender as ListViewItem;
                lock (CustomerListView)
                {
                    clickedUser = ((Common.Chat.SysCustomer)item.Content);
                }
                string elementName = (e.OriginalSource as FrameworkElement).Name;

                if (elementName == "Username")
                {
                    this.Dispatcher.BeginInvoke((ThreadStart)(() =>
                    {
                      chatTextBox.Focus();
                    }));
                    if (clickedUser != null)
                    {
                        string userName = "";
                        if (clickedUser.Type == "studio")
                        {
                            userName = "Monitor";
                        }
                        else
                        {
                            userName = app.IsOnShow ? clickedUser.Username : clickedUser.NickName;
                        }
                        HandleWhisper(userName);
                    }
                    else
                    {
                        try
                        {
                            this.chatTextBox.Text = "";
                        }
                        catch { }
                    }
                }
                else if (elementName == "Usernote")
                {
                    NotesClickedUser = clickedUser;

                    Common.Chat.WebServices.CustomerBioProfile bio;
                    string error;
                    bool success;
                    success = Common.Chat.WebServices.GetUserProfile(this.App.Performer.Id, NotesClickedUser.UserId,
                            NotesClickedUser.Username, this.App.Performer.WebserviceKey, out bio, out error);
                    if (!success)
                    {
                        StandardDialogs.ShowWarning("Failed to retrieve customer information\nError message: " + error, "Error loading");
                        return;
                    }

                    CustomerNotesBefore = bio.note;
                    LoadNotesTab(bio);

                }
            }
            catch { }
        }


        /// <summary>
        /// Window version of the whisper prefill, marshalled to the UI thread. Focus is set before
        /// the caret is placed, so the caret lands at the end of "/Ann ".
        /// </summary>
        private void HandleWhisper(string name)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new HandleWhisperDelegate(this.HandleWhisper), new object[] { name });
                return;
            }

            if (name.Length > 0)
            {
                try
                {
                    this.chatTextBox.Text = "/" + name + " ";
                    this.chatTextBox.Focus();
                    this.chatTextBox.SelectionStart = this.chatTextBox.Text.Length;
                }
                catch { }
            }
        }

        /// <summary>
        /// Reload uses the configured chat URL, which also becomes the URL the navigating handler
        /// allows.
        /// </summary>
        private void MenuItemReloadChat_Click(object sender, RoutedEventArgs e)
        {
            this.SetSourceUrl(this.app.ConfigInfo.htmlChatUrl);
        }

        /// <summary>
        /// After confirmation, reports the restart through ServerErrorReporter with the performer
        /// id, the egress host and a URL-encoded reason, then asks the app to restart with the
        /// reason string.
        /// </summary>
        private void RestartBroadcast_Click(object sender, RoutedEventArgs e)
        {
            string message = "Are you sure you want to restart your broadcast?";
            string caption = "Restart Broadcast";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Question;

            if (MessageBox.Show(message, caption, buttons, icon) == MessageBoxResult.Yes)
            {
                string restartReason = " reason: performer requested to restart broadcast.";
                ServerErrorReporter.ReportError(636, "model_id=" + this.app.Performer.Id + "&server=" + this.app.broadcaster.EgressServerHostname + "&error_text=" + HttpUtility.UrlEncode("performer requested to restart broadcast."));
                app.RestartBroadcast(restartReason);
            }

        }



        /// <summary>
        /// Entry point for chat lines from any thread. Off the UI thread, InsertChat is invoked
        /// through the dispatcher with all five arguments; on it, InsertChat runs directly.
        /// </summary>
        public void WriteChat(string fontClass, string chatText, bool allowRewards, string status = "", string level = "")
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new WriteChatDelegate(this.InsertChat), new object[] { fontClass, chatText, allowRewards, status, level });
                return;
            }
            this.InsertChat(fontClass, chatText, allowRewards, status, level);
        }

        /// <summary>
        /// Finds a customer in the displayed list by comparing the display name (username during a
        /// show, nickname otherwise) with and without the Level prefix, since chat lines may start
        /// with the level. Level 3 with nickname Ann matches both "3Ann" and "Ann". Customers in
        /// lists not currently shown are not found.
        /// </summary>
        private Common.Chat.SysCustomer GetUserByName(string name)
        {
            lock (CustomerListView)
            {
                foreach (Common.Chat.SysCustomer customer in CustomerListView.Items)
                {
                    if (customer.Level + (app.IsOnShow ? customer.Username : customer.NickName) == name
                            || (app.IsOnShow ? customer.Username : customer.NickName) == name)
                    {
                        return customer;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Token lookup over the displayed list only, returning null when no customer matches.
        /// </summary>
        public Common.Chat.SysCustomer GetUserByToken(int token)
        {
            lock (CustomerListView)
            {
                foreach (Common.Chat.SysCustomer customer in CustomerListView.Items)
                {
                    if (customer.Token == token)
                    {
                        return customer;
                    }
                }
            }

            return null;
        }

       

        /// <summary>
        /// Strip out the username from the clicked HTML and check if is actual a username
        /// </summary>
        /// <param name="pEvtObj">WebBrowser HTMLEvent object</param>
        /// <param name="userName">Out username</param>
        /// <returns>true or false value, username was found or not</returns>
        private bool GetNameFromText(IHTMLEventObj pEvtObj, out string userName)
        {
            Common.Chat.SysCustomer customer = null;
            userName = null;
            // innerText includes any badge text, so when innerHTML begins with the badge span, the
            // third piece of innerHTML split on < and > is removed from it. For a line whose HTML
            // begins with a badge span holding 207 followed by "Ann: hi", the pieces are empty, the
            // tag, 207, /span and "Ann: hi", and the text becomes "Ann: hi".
            clickedText = pEvtObj.srcElement.innerText;
            string clickedHTML = pEvtObj.srcElement.innerHTML;
            string[] clickedHTMLArray = clickedHTML.Split(new char[] { '>', '<' });
            if (clickedHTMLArray.Length > 2 && clickedHTML.StartsWith("<span", StringComparison.OrdinalIgnoreCase) && clickedHTMLArray[2] != "")
            {
                clickedText = clickedText.Replace(clickedHTMLArray[2], string.Empty);
            }

            int index = -1;
            if (clickedText == "")
            {
                return false;
            }
            if ((index = clickedText.IndexOf(":")) < 0)
            {
                return false;
            }

            // The name is whatever precedes "(whisper):" or the first colon, with spaces removed,
            // so "Ann (whisper): hi" gives "Ann". A known customer's name is replaced by the
            // display name, and clickedText is cut to start at its last occurrence. An unknown
            // name is still returned, so the result is true whenever a colon is found.
            int whisperIndex = clickedText.IndexOf("(whisper):");
            userName = clickedText.Substring(0, (whisperIndex > 0) ? whisperIndex : index);
            userName = userName.Replace(" ", string.Empty);
            customer = this.GetUserByName(userName);
            if (customer != null)
            {
                userName = app.IsOnShow ? customer.Username : customer.NickName;
                clickedText = clickedText.Substring(clickedText.LastIndexOf(app.IsOnShow ? customer.Username : customer.NickName));

            }

            return (userName != null);
        }

        /// <summary>
        /// Prepares the chat context menu before it opens. With a resolved customer, each
        /// moderation item is visible and enabled by the same type and permission rules as the
        /// command classes, and whisper is disabled during a break. With only clicked text, every
        /// user action is hidden and disabled. The copy items are enabled in both cases.
        /// </summary>
        private void SetUserWebBrowserControls()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new SetUserWebBrowserDelegate(this.SetUserWebBrowserControls));
                return;
            }
            if (this.wbclickedUser != null)
            {
                whisperMenuItem.IsEnabled = !app.IsOnBreak;
                {
                    whisperMenuItem.Visibility = Visibility.Visible;
                }
                notesMenuItem.IsEnabled = wbclickedUser.Type != "guest" && wbclickedUser.Type != "studio" && wbclickedUser.Type != "monitor";
                {
                    notesMenuItem.Visibility = Visibility.Visible;
                }
                sendMessageMenuItem.IsEnabled = wbclickedUser.Type != "guest" && wbclickedUser.Type != "studio" && wbclickedUser.Type != "monitor";
                {
                    sendMessageMenuItem.Visibility = Visibility.Visible;
                }
                ignoreMenuItem.IsEnabled = wbclickedUser.Type != "studio" && wbclickedUser.Type != "monitor";
                {
                    ignoreMenuItem.Visibility = Visibility.Visible;
                }
                ejectMenuItem.IsEnabled = wbclickedUser.Type != "studio" && wbclickedUser.Type != "monitor" && this.app.config.permissionEject;
                {
                    ejectMenuItem.Visibility = Visibility.Visible;
                }
                banMenuItem.IsEnabled = wbclickedUser.Type != "studio" && wbclickedUser.Type != "monitor" && this.app.config.permissionBan;
                {
                    banMenuItem.Visibility = Visibility.Visible;
                }
                silenceMenuItem.IsEnabled = wbclickedUser.Type != "studio" && wbclickedUser.Type != "monitor" && this.app.config.permissionSilence;
                {
                    silenceMenuItem.Visibility = Visibility.Visible;
                }
                this.copyUsernameMenuItem.IsEnabled = true;
                this.copyMessageMenuItem.Visibility = System.Windows.Visibility.Visible;
                this.copyMessageMenuItem.IsEnabled = true;
                this.copyMessageMenuItem.Visibility = System.Windows.Visibility.Visible;
                this.copyUsernameAndMessageTextMenuItem.IsEnabled = true;
                this.copyUsernameAndMessageTextMenuItem.Visibility = System.Windows.Visibility.Visible;
            }
            else if (this.clickedText != null && this.wbclickedUser == null)
            {
                whisperMenuItem.IsEnabled = false;
                {
                    whisperMenuItem.Visibility = Visibility.Hidden;
                }
                notesMenuItem.IsEnabled = false;
                {
                    notesMenuItem.Visibility = Visibility.Hidden;
                }
                sendMessageMenuItem.IsEnabled = false;
                {
                    sendMessageMenuItem.Visibility = Visibility.Hidden;
                }
                ignoreMenuItem.IsEnabled = false;
                {
                    ignoreMenuItem.Visibility = Visibility.Hidden;
                }
                ejectMenuItem.IsEnabled = false;
                {
                    ejectMenuItem.Visibility = Visibility.Hidden;
                }
                banMenuItem.IsEnabled = false;
                {
                    banMenuItem.Visibility = Visibility.Hidden;
                }
                silenceMenuItem.IsEnabled = false;
                {
                    silenceMenuItem.Visibility = Visibility.Hidden;
                }
                this.copyUsernameMenuItem.IsEnabled = true;
                this.copyMessageMenuItem.Visibility = System.Windows.Visibility.Visible;
                this.copyMessageMenuItem.IsEnabled = true;
                this.copyMessageMenuItem.Visibility = System.Windows.Visibility.Visible;
                this.copyUsernameAndMessageTextMenuItem.IsEnabled = true;
                this.copyUsernameAndMessageTextMenuItem.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Replaces the browser's own context menu on customer chat lines. As with a double-click,
        /// only elements whose first class is a customer bubble qualify; the name is read from the
        /// line, the customer is looked up in the displayed list, and the WPF menu is prepared and
        /// opened. Returning false suppresses the browser menu in every case, so other areas show
        /// no menu at all.
        /// </summary>
        private bool webBrowserChat_ContextMenuOpening(IHTMLEventObj pEvtObj)
        {
            wbclickedUser = null;
            bool isUserNameHere = false;
            string userType = "";

            if (pEvtObj.srcElement.className == null)
            {
                Console.WriteLine("You rightclicked on nothing, NO ContextMenu available!");
                return false;
            }

            string[] cNameArray = pEvtObj.srcElement.className.Split(new char[] { ' ' });
            int count = 0;
            foreach (string cName in cNameArray)
            {
                count++;
                if (count == 1)
                {
                    userType = cName;
                }
            }

            if (userType != "vipBubble" && userType != "guestBubble" && userType != "paidBubble" && userType != "memberBubble")
            {
                Console.WriteLine(userType + " is not a valid userType, NO ContextMenu available!");
                return false;
            }
            else
            {
                Console.WriteLine(userType + " is a valid userType, SHOW the ContextMenu");
                string userName;
                isUserNameHere = GetNameFromText(pEvtObj, out userName);

                {
                    Console.WriteLine("Right click from webBrowser and the user name is = " + userName);
                    if (isUserNameHere)
                    {
                        wbclickedUser = GetUserByName(userName);
                        if (wbclickedUser != null)
                        {
                            SetUserWebBrowserControls();
                            this.wbContextMenu.PlacementTarget = pEvtObj as System.Windows.Controls.ContextMenu;
                            this.wbContextMenu.IsOpen = true;
                            return false;
                        }
                        else
                        {
                            this.SetUserWebBrowserControls();
                            this.wbContextMenu.PlacementTarget = pEvtObj as System.Windows.Controls.ContextMenu;
                            this.wbContextMenu.IsOpen = true;
                            return false;
                        }
                    }return false;
                }
            }
        }

        #endregion

    }
}
