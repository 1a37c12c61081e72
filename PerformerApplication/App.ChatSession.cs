/*
 * Holds the App partial-class logic for leaving a chat session, routing chat server traffic, and
 * handling show offers, tip sounds, chat-blocking options and the kiirooUsers list. Incoming
 * server strings enter through CallbackChatServer, which handles "INT" status lines itself and
 * sends parsed JSON to HandleRequest or HandleResponse by command number. Outgoing commands go
 * through SendCommandToCS. Many public methods can be called from worker threads, so they marshal
 * onto the WPF Dispatcher before touching mainWindow controls. Shared collections such as
 * proposals, kiirooUsers and the main window user lists are locked before being changed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

using Common;
using Common.Util;
using Common.Chat;
using Common.Chat.Messages;

using Newtonsoft.Json;


using Timer = System.Timers.Timer;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// Resets the UI and session flags when the performer leaves chat, so the next chat starts
        /// from zero counters, no active show or group state, and stopped timers.
        /// </summary>
        public void ExitChat()
        {
            // When called off the UI thread, the method re-runs itself synchronously on the
            // Dispatcher and then returns, so the reset body only ever runs on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new ExitChatDelegate(ExitChat));
                return;
            }

            #region Clear UI

            // The user lists are locked because other handlers can change them; the Count check
            // only avoids a needless Clear on an empty list.
            lock (mainWindow.userListPublic)
            {
                if (mainWindow.userListPublic.Count >= 1)
                    mainWindow.userListPublic.Clear();
            }

            lock (mainWindow.userListShow)
            {
                if (mainWindow.userListShow.Count >= 1)
                    mainWindow.userListShow.Clear();
            }

            // These bound text properties go back to "0" so the stats of the next session do not
            // start from the totals of the previous one.
            MaxCustomersText = "0";
            LabelCustomerCountText = "# Users: 0";
            TotalCreditsText = "0";
            CreditsFromShowsText = "0";
            CreditsFromTipsText = "0";
            CreditsFromGroupShowsText = "0";
            NumberOfTipsText = "0";
            NumberOfShowsText = "0";

            // Switches the tab control to the stats tab so that tabs tied to a show, group or
            // party, which are hidden below, are not left selected.
            mainWindow.TabViewer.SelectedItem = mainWindow.StatsTab;

            if (mainWindow.roomTopicLabel.Text != "")
                mainWindow.roomTopicLabel.Clear();

            // NotifyChange is raised only for flags that were actually set, so bindings are
            // refreshed just for the tabs and buttons whose state changes.
            if (IsOnShow)
            {
                IsOnShow = false;
                NotifyChange("InShowButtonVisible");
            }
            
            // Group chat and group show share one reset: the accept button backing fields return
            // to their defaults before their notifications are raised.
            if (IsOnGroup || IsOnGroupShow)
            {
                IsOnGroup = false;
                IsOnGroupShow = false;
                acceptGroupChatStarting = false;
                acceptGroupChatButtonEnabled = true;
                NotifyChange("AcceptGroupChatButtonLabel");
                NotifyChange("AcceptGroupChatButtonEnabled");
                NotifyChange("GroupTabVisible");
            }

            if (IsOnParty)
            {
                IsOnParty = false;
                NotifyChange("PartyTabVisible");
            }

            if (IsOnKiiroo)
            {
                IsOnKiiroo = false;
                NotifyChange("KiirooTabVisible");
            }

            #region Sets buttons

            // Sets every mode flag false, including those already cleared above and those, such as
            // fake show, break and device modes, that raise no change notification here.
            IsOnShow = false;
            IsOnGroup = false;
            IsOnParty = false;
            IsOnFake = false;
            IsOnBreak = false;
            IsOnOhMiBod = false;
            IsOnOnyx = false;
            IsOnPearl = false;
            IsOnShockSpot = false;
            IsOnFeelApp = false;
            IsOnGroupShow = false;
            IsCapturing = false;

            /// Timers 
            if (feelAppTimer.Enabled)
                feelAppTimer.Enabled = false;

            // These checks, together with the feelAppTimer check just above, disable the timers so
            // their Elapsed handlers stop acting on a session that has ended.
            if (stopScrollTimer.Enabled)
                stopScrollTimer.Enabled = false;

            if (fakeChatTimer.Enabled)
                fakeChatTimer.Enabled = false;

            // The notes and message tabs are collapsed rather than removed, so later code can show
            // them again by changing Visibility.
            if (mainWindow.NotesTab.Visibility == Visibility.Visible)
                mainWindow.NotesTab.Visibility = Visibility.Collapsed;

            if (mainWindow.MessageTab.Visibility == Visibility.Visible)
                mainWindow.MessageTab.Visibility = Visibility.Collapsed;

            #endregion 

            #endregion
            // Refresh runs last, after every flag, timer and text value has been reset.
            mainWindow.Refresh();
        }

        /// <summary>
        /// Clears the csShuttingDown flag once the disconnect from the chat server is finished, and
        /// records that at log level 2.
        /// </summary>
        public void RestoreChatServerShutdown()
        {
            csShuttingDown = false;
            ErrorManager.LogMessage(2, "The disconnection from the chat server should be complete.\nThe CS shutdown-flag has been set to false.");
        }

        /// <summary>
        /// Builds a request with command 8006 and no payload and sends it to the chat server.
        /// HandleResponse only logs the 8006 reply, and the send result is not checked here.
        /// </summary>
        public void ClearChatHistory()
        {
            byte[] req;
            JsonChat.CreateRequest(8006, null, out req);
            SendCommandToCS(req);
        }

        /// <summary>
        /// Elapsed handler that polls the web app config while in chat and applies changes to the
        /// fake show permission.
        /// </summary>
        private void OnFakeChatTimerTick(object sender, ElapsedEventArgs e)
        {
            if (IsOnChat)
            {
                WebAppConfig tempConfig;
                // If the config cannot be fetched, nothing changes and the comparison is tried
                // again on the next tick.
                if (GetWebAppConfigInfo(performer.Id, out tempConfig))
                {
                    if (tempConfig.permissionFakeShow != this.config.permissionFakeShow)
                    {
                        // While a fake show runs during a real show, the stored permission is left
                        // unchanged, so the mismatch remains and each later tick retries until the
                        // real show ends.
                        if (IsOnFake)
                        {
                            if (!IsOnShow)
                            {
                                // forceFakeShowToEnd and the new permission are set before
                                // ToggleFakeShow, so that the toggle ends the fake show instead of
                                // starting one.
                                forceFakeShowToEnd = true;
                                config.permissionFakeShow = tempConfig.permissionFakeShow;
                                ErrorManager.LogMessage(3, "OnFakeChatTimerTick() -- change in fake chat permission took place. This isOnFake and not in a isOnShow, call ToggleFakeShow() to end fake show.");
                                ToggleFakeShow();
                            }
                        }
                        else
                        {
                            ErrorManager.LogMessage(3, "OnFakeChatTimerTick() -- change in fake chat permission took place. Refresh application UI.");
                            // Outside a fake show only the stored permission changes, and the
                            // button binding is refreshed so its enabled state follows the new
                            // permission.
                            config.permissionFakeShow = tempConfig.permissionFakeShow;
                            NotifyChange("FakeShowButtonEnabled");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the tip sound for a tip of numCredits. PlaySync blocks the calling thread until
        /// the clip ends, so the caller waits for the full sound.
        /// </summary>
        private void PlaySound(int numCredits)
        {
            // In old sound mode the tip size is ignored: GetTipSoundIndex returning 0 selects
            // tipSound1, and any other value selects tipSound2.
            if (PlayOldTipSound)
            {
                try
                {
                    int soundToPlay = GetTipSoundIndex();
                    if (soundToPlay == 0)
                    {
                        tipPlayer = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tipSound1);
                    }
                    else
                    {
                        tipPlayer = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tipSound2);
                    }
                    tipPlayer.PlaySync();
                }
                catch (Exception shortTipSoundException)
                {
                    ServerErrorReporter.ReportError(705, "model_id=" + performer.Id + "&" + 
                                                         "error_text_numCredits=" + numCredits + 
                                                         " ShortTipSoundError=" + shortTipSoundException.Message);
                    Console.WriteLine("model_id=" + performer.Id + "&" +
                                                "error_text_numCredits=" + numCredits +
                                                " ShortTipSoundError=" + shortTipSoundException.Message); 
                }
            }
            else
            {
                try
                {
                    // Picks a clip by tip size in bands: 1–25, 26–50, 51–100, 101–250, 251–500 and
                    // 501–999, plus the last branch for larger tips. For example, 30 credits
                    // selects the 26–50 clip, and exactly 25 stays in the first band. Zero or
                    // negative counts also fall into the first band.
                    if (numCredits <= 25)
                    {
                        tipPlayer1sec = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tip_1_25_1sec_01);
                        tipPlayer1sec.PlaySync();
                    }
                    else if (numCredits > 25 && numCredits <= 50)
                    {
                        tipPlayer2sec = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tip_26_50_2_5sec_01);
                        tipPlayer2sec.PlaySync();
                    }
                    else if (numCredits > 50 && numCredits <= 100)
                    {
                        tipPlayer5sec = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tip_51_100_5sec_01);
                        tipPlayer5sec.PlaySync();
                    }
                    else if (numCredits > 100 && numCredits <= 250)
                    {
                        tipPlayer7sec = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tip_101_250_7_5sec_01);
                        tipPlayer7sec.PlaySync();
                    }
                    else if (numCredits > 250 && numCredits <= 500)
                    {
                        tipPlayer10sec = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tip_251_500_10sec_01);
                        tipPlayer10sec.PlaySync();
                    }
                    else if (numCredits > 500 && numCredits <= 999)
                    {
                        tipPlayer15sec = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tip_501_999_15sec_01);
                        tipPlayer15sec.PlaySync();
                    }
                    else if (numCredits >= MS_TO_SHOW_INFO)
                    {
                        tipPlayer20sec = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.tip_1000plus_20sec_01);
                        tipPlayer20sec.PlaySync();
                    }
                }
                catch (Exception longTipSoundException)
                {
                    ServerErrorReporter.ReportError(705, "model_id=" + performer.Id + "&" +
                                                         "error_text_numCredits=" + numCredits +
                                                         " LongTipSoundError=" + longTipSoundException.Message);
                    Console.WriteLine("model_id=" + performer.Id + "&" +
                                                "error_text_numCredits=" + numCredits +
                                                " LongTipSoundError=" + longTipSoundException.Message);
                }
            }
        }

        /// <summary>
        /// Applies the offer negotiation checkboxes: turning negotiation off disables the verbose
        /// option and expires every pending offer. The current state of both checkboxes is then
        /// passed to HandleNegotiationStatus.
        /// </summary>
        public void ToggleNegotiations()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new ToggleNegotiationsDelegate(ToggleNegotiations));
                return;
            }
            else
            {
                #region Offer Negotiation Settings

                // ClearProposals runs on the UI thread here, which matters because it calls
                // ExpireCallback on the offer forms.
                if (!mainWindow.ShowOfferNegotiationAllow.IsChecked)
                {
                    mainWindow.ShowOfferNegotiationsVerbose.IsEnabled = false;
                    ClearProposals();
                }
                else
                {
                    mainWindow.ShowOfferNegotiationsVerbose.IsEnabled = true;
                }
                #endregion
            }

            HandleNegotiationStatus(mainWindow.ShowOfferNegotiationAllow.IsChecked, mainWindow.ShowOfferNegotiationsVerbose.IsChecked);

        }

        /// <summary>
        /// Passes the current allow and verbose checkbox states to HandleNegotiationStatus whenever
        /// the verbose option changes.
        /// </summary>
        public void ToggleVerboseNegotiations()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new ToggleVerboseNegotiationsDelegate(ToggleVerboseNegotiations));
                return;
            }

            HandleNegotiationStatus(mainWindow.ShowOfferNegotiationAllow.IsChecked, mainWindow.ShowOfferNegotiationsVerbose.IsChecked);

        }

        /// <summary>
        /// Records a new customer show offer and displays its form. The add and Show calls run
        /// together under the proposals lock on the UI thread, so the list never holds a form that
        /// was not shown.
        /// </summary>
        public void AddProposal(ShowOfferForm s)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new AddProposalDelegate(AddProposal), s);
            }
            else
            {
                lock (proposals)
                { 
                    proposals.Add(s);
                    s.Show();
                }
            }

            // Refreshes the offer count label once the list has changed.
            UpdateOfferText();
        }

        /// <summary>
        /// Expires every pending offer and empties the list. ExpireCallback is called only on forms
        /// that are still visible, but all forms are removed.
        /// </summary>
        public void ClearProposals()
        {
            lock (proposals)
            {
                foreach (ShowOfferForm p in proposals)
                {
                    if (p.Visibility == Visibility.Visible)
                        p.ExpireCallback();
                }
                proposals.Clear();
            }

            UpdateOfferText();
        }

        /// <summary>
        /// Removes one offer form. ExpireCallback is called whatever the form's visibility, and
        /// then the form is taken out of the list.
        /// </summary>
        public void RemoveProposal(ShowOfferForm s)
        {
            lock (proposals)
            {
                s.ExpireCallback();
                proposals.Remove(s);
            }

            UpdateOfferText();
        }

        /// <summary>
        /// Removes the offer whose NegotiationId matches id. Only the first match is removed, and
        /// the loop breaks at once because the list has just been changed. An id with no match
        /// leaves the list as it was.
        /// </summary>
        public void RemoveProposal(int id)
        {
            lock (proposals)
            {
                foreach (ShowOfferForm p in proposals)
                {
                    if (p.NegotiationId == id)
                    {
                        p.ExpireCallback();
                        proposals.Remove(p);
                        break;
                    }
                }
            }

            UpdateOfferText();
        }

        /// <summary>
        /// Shows the number of pending offers in the label. With 3 offers the label reads "Show
        /// Offers (3)", and with none it reads plain "Show Offers".
        /// </summary>
        public void UpdateOfferText()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new UpdateOfferTextDelegate(UpdateOfferText));
                return;
            }
           
            if (Proposals.Count == 0)
            {
                mainWindow.showOffersLabel.Content = "Show Offers";
            }
            else
            { 
                mainWindow.showOffersLabel.Content = "Show Offers (" + Proposals.Count.ToString() + ")";
            }
        }

        /// <summary>
        /// Counts down each pending offer by one second per tick and clamps at zero. A form at 1
        /// goes to 0 and then stays at 0, instead of going to -1 on the next tick. The expiry text
        /// of each form is then redrawn.
        /// </summary>
        private void OnTimerProposalsTick(object sender, EventArgs e)
        {
            lock (Proposals)
            {
                foreach (ShowOfferForm p in Proposals)
                {
                    p.CountdownSeconds -= 1;
                    if (p.CountdownSeconds < 0)
                        p.CountdownSeconds = 0;

                    p.UpdateExpireText();
                }
            }
        }
        
        /// <summary>
        /// Checks that the feel app user is still connected. If not, the timer is stopped first so
        /// the check does not repeat, the device is toggled off, the active flag is cleared and the
        /// performer is warned.
        /// </summary>
        private void OnFeelAppTimerTick(object sender, ElapsedEventArgs e)
        {
            Console.WriteLine("Feel Me Timer checks every 15secs");
            bool userActive = FeelApp.CheckUserStatus(feelMeUserPathToCheck);
            if (!userActive)
            {              
                feelAppTimer.Enabled = false;
                ToggleInteractiveDevice(16);
                feelAppActive = false;
                StandardDialogs.ShowWarning("Your Feel App does not appear to be connected, please Connect Feel App and then Enable Feel App." , "Feel App");
            }

            Console.WriteLine("Checked if user is still connected to FeelMe App and user is connected: " + userActive);
        }

        /// <summary>
        /// Single-shot behaviour: the first tick allows the chat view to scroll again and disables
        /// the timer, so it fires once for each time it is started.
        /// </summary>
        private void OnStopScrollTimerTick(object sender, ElapsedEventArgs e)
        {
            mainWindow.stopScroll = false;
            stopScrollTimer.Enabled = false;
        }

        /// <summary>
        /// Copies the guest chat checkbox state into blockingGuestChat on the UI thread. The four
        /// methods that follow do the same for their own checkbox and field.
        /// </summary>
        public void BlockGuestChat()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new BlockGuestChatDelegate(BlockGuestChat));
            }
            else
            {
                blockingGuestChat = mainWindow.blockGuestChat.IsChecked;
            }
            Console.WriteLine("Got a BLOCK_GUEST_CHAT request! It is checked: " + BlockingGuestChat);
        }

        public void BlockBasicChat()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new BlockBasicChatDelegate(BlockBasicChat));
            }
            else
            {
                blockingBasicChat = mainWindow.blockBasicChat.IsChecked;
            }
            Console.WriteLine("Got a BLOCK_BASIC_CHAT request! It is checked: " + BlockingBasicChat);
        }

        public void BlockPaidWhisper()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new BlockPaidWhisperDelegate(BlockPaidWhisper));
            }
            else
            {
                blockingPaidWhisper = mainWindow.blockPaidWhisper.IsChecked;
            }
            Console.WriteLine("Got a BLOCK_PAID_WHISPER request! It is checked:  " + BlockingPaidWhisper);
        }

        public void BlockFCWhisper()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new BlockFCWhisperDelegate(BlockFCWhisper));
            }
            else
            {
                blockingFCWhisper = mainWindow.blockFCWhisper.IsChecked;
            }
            Console.WriteLine("Got a BLOCK_FC_WHISPER request! It is checked: " + BlockingFCWhisper);
        }

        /// <summary>
        /// Unlike its siblings, this method marshals through a plain Action instead of a dedicated
        /// delegate type, but the effect is the same.
        /// </summary>
        public void BlockVIPWhisper()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(BlockVIPWhisper));
            }
            else
            {
                blockingVIPWhisper = mainWindow.blockVIPWhisper.IsChecked;
            }
            Console.WriteLine("Got a BLOCK_VIP_WHISPER request! It is checked: " + BlockingVIPWhisper);
        }

        /// <summary>
        /// Adds a customer to kiirooUsers unless an entry already has the same nickname or the same
        /// username. Either match counts as a duplicate, so a second call for the same customer
        /// does nothing.
        /// </summary>
        public void EnableKiirooUser(SysCustomer customer)
        {
            // KiirooUser is a value type whose fields are set one by one, so the list holds copies
            // taken from the customer at this moment.
            KiirooUser kuser;
            kuser.token = customer.Token;
            kuser.nickname = customer.NickName;
            kuser.username = customer.Username;

            bool dupUser;
            lock (kiirooUsers)
            {
                dupUser = false;
                foreach (KiirooUser k in kiirooUsers)
                {
                    if (k.nickname == customer.NickName || k.username == customer.Username)
                    {
                        dupUser = true;
                        break;
                    }
                }

                if (!dupUser)
                    kiirooUsers.Add(kuser);
            }
        }

        /// <summary>
        /// Removes the first entry whose nickname or username equals the given name, then breaks
        /// out of the loop because the list has just been changed. When the list becomes empty, a
        /// new room is requested.
        /// </summary>
        public void DisableKiirooUser(string nickname)
        {
            lock (kiirooUsers)
            {
                foreach (KiirooUser k in kiirooUsers)
                {
                    if (k.nickname == nickname || k.username == nickname)
                    {
                        kiirooUsers.Remove(k);
                        break;
                    }
                }
            }

            if (kiirooUsers.Count == 0)
            {
                CreateNewKiirooRoom();
            }
        }

        /// <summary>
        /// Switches from per-user to all-users mode. It clears the per-user list and the user list
        /// shown on screen, then sets kiirooEnabledForAll.
        /// </summary>
        public void EnableKiirooForAll()
        {
            lock (kiirooUsers)
            {
                kiirooUsers.Clear();
            }

            // Locks the list view and then the user list, in that order, before clearing the
            // displayed entries.
            lock (mainWindow.ListViewKiirooUsers)
            {
                lock(mainWindow.userListKiiroo)
                {
                    mainWindow.userListKiiroo.Clear();
                }
            }
            kiirooEnabledForAll = true;
        }

        /// <summary>
        /// Turns off all-users mode before clearing the per-user list, then requests a new room so
        /// the users who had access lose the old one.
        /// </summary>
        public void DisableKiirooForAll()
        {
            kiirooEnabledForAll = false;

            lock (kiirooUsers)
            {
                kiirooUsers.Clear();
            }

            CreateNewKiirooRoom();
        }

        /// <summary>
        /// Only sets Kiiroo.NewRoomNeeded; the room is created by whatever code reads that flag.
        /// </summary>
        public void CreateNewKiirooRoom()
        {
            Kiiroo.NewRoomNeeded = true;
        }

        /// <summary>
        /// Entry point for every string from the chat server. Lines starting with "INT" are
        /// internal status lines of the form INT, a separator, a number, a comma and a message. All
        /// other strings are parsed as JSON and routed by message type.
        /// </summary>
        public void CallbackChatServer(string callbackData)
        {
            if (callbackData.Substring(0, "INT".Length) == "INT")
            {
                try
                {
                    bool drop = false;
                    // csEnd skips "INT" and the single character after it. For "INT,80104,lost
                    // link" this gives csEnd = 4, msgBegin = 9, csNum = 80104 and errMsg = "lost
                    // link".
                    int csEnd = "INT".Length + 1;
                    int msgBegin = callbackData.IndexOf(',', csEnd);

                    if (csEnd > 0 && msgBegin > 0)
                    {
                        string errMsg = callbackData.Substring(msgBegin + 1);
                        int csNum = Convert.ToInt32(callbackData.Substring(csEnd, msgBegin - csEnd));

                        // 80101–80103 mark the error as one that drops the connection, 80104 sets
                        // csError and 80106 clears it. Every other number is echoed to chat.
                        switch(csNum)
                        {
                            case 80101:
                            case 80102:
                            case 80103:
                                drop = true;
                                break;

                            case 80104:
                                csError = true;
                                break;

                            case 80106:
                                csError = false;
                                break;

                            default:
                                WriteChat("CS:" + callbackData + "\n", true);
                                break;
                        }

                        // Every number from 80101 upward goes to HandleError, including those that
                        // hit the default case. Lower numbers are only echoed to chat.
                        if (csNum >= 80101)
                        {
                            System.Diagnostics.Trace.WriteLine("CS ERR " + callbackData);
                            HandleError(errMsg, drop);
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorManager.LogError(1, errHeader + "Couldn't decode internal message from CS, command = " + callbackData + ", error message = " + e.Message);
                }

                // Status lines never reach the JSON parser.
                return;
            }

            Message info;

            try
            {
                info = JsonChat.ParseMessageInfo(callbackData);
                // A null parse result is logged and ignored.
                if (info == null)
                {
                    ErrorManager.LogError(1, errHeader + "Received strange message from CS: " + callbackData);
                    return;
                }
                // TypeInt 0 marks a request sent by the server; any other value is a reply to a
                // command this client sent.
                if (info.TypeInt == 0)
                {
                    HandleRequest(info, callbackData);
                }
                else
                {
                    HandleResponse(info, callbackData);
                }
            }
            catch
            {
                ErrorManager.LogError(5, "Error App.CallbackChatServer() - this  Handles Data HandleRequest or HandleResponse from CS." + callbackData);
            }
        }

        /// <summary>
        /// Dispatches a server request by command number, passing the raw JSON so each handler can
        /// deserialize its own payload. Codes 1100, 3006 and 3010 are accepted but not acted on.
        /// </summary>
        private void HandleRequest(Message info, string json)
        {
            switch (info.CommandInt)
            {
                case 3006:
                    Console.WriteLine("Received PERFORMER_ALERT_STOP request!");
                    break;

                case 1100:
                    break;

                case 2000:
                    HandleCustomerAddRequest(json);
                    break;

                case 2001:
                    HandleCustomerRemoveRequest(json);
                    break;

                case 4000:
                    Console.WriteLine("Received MONITOR_ADD request!");
                    HandleMonitorAddRequest(json);
                    break;

                case 4001:
                    Console.WriteLine("Received MONITOR_REMOVE request!");
                    HandleMonitorRemoveRequest(json);
                    break;

                case 2002:
                    Console.WriteLine("Received CUSTOMER_ADD_SHOW request!");
                    HandleCustomerAddShow(json);
                    break;

                case 2003:
                    Console.WriteLine("Received CUSTOMER_REMOVE_SHOW request!");
                    HandleCustomerRemoveShow(json);
                    break;

                case 2012:
                    Console.WriteLine("Received CUSTOMER_ADD_GROUP_CHAT request!");
                    HandleCustomerAddGroupChatRequest(json);
                    break;

                case 2008:
                    Console.WriteLine("Received a CUSTOMER_SHOW_TIMELEFT request");
                    HandleCustomerShowTimeLeft(json);
                    break;

                case 4040:
                    Console.WriteLine("Received MONITOR_SHUTDOWN_ROOM request!");
                    HandleMonitorShutdownRoomRequest(json);
                    break;

                case 4050:
                    Console.WriteLine("Received SYSTEM_SHUTDOWN_ROOM request!");
                    HandleSystemShutdownRoomRequest(json);
                    break;

                case 3050:
                    Console.WriteLine("Received PERFORMER_UPDATE_TOPIC request!");
                    HandleUpdateTopicRequest(json);
                    break;

                case 3010:
                    Console.WriteLine("Received PERFORMER_UPDATE_VIDEO request!");
                    break;

                case 3040:
                    Console.WriteLine("Received PERFORMER_UPDATE_LOGIN_TYPE request!");
                    HandleChangeLoginTypeRequest(json);
                    break;

                case 3045:
                    HandleRoomStateRequest(json);
                    break;

                case 8002:
                    HandleChatMessageRequest(json);
                    break;

                case 8008:
                    HandleChatTipSoundRequest(json);
                    break;

                case 8003:

                    Console.WriteLine("Received CHAT_WHISPER request!");
                    HandleChatWhisperMessageRequest(json);
                    break;
                case 8021:
                    Console.WriteLine("Received FLASH_CAM_START request!");
                    HandleFlashCamStartRequest(json);
                    break;
                case 8022:
                    Console.WriteLine("Received FLASH_CAM_STOP request!");
                    HandleFlashCamStopRequest(json);
                    break;
                case 4055:
                    Console.WriteLine("Received MONITOR_UPDATE_TOPIC request!");
                    HandleMonitorUpdateTopic(json);
                    break;

                case 8007:
                    Console.WriteLine("Received CHAT_SERVER_LINK request!");
                    HandleChatServerLink(json);
                    break;

                case 4056:
                    Console.WriteLine("Received MONITOR_RESTART_BROADCAST request!");
                    HandleMonitorRestartBroadcast(json);
                    break;

                case 3210:
                    Console.WriteLine("Received CUSTOMER_NEGOTIATION_OFFER request!");
                    HandleCustomerNegotiationOffer(json);
                    break;

                case 3213:
                    Console.WriteLine("Received CUSTOMER_NEGOTIATION_COUNTER request!");
                    HandleCustomerNegotiationCounterRequest(json);
                    break;

                case 3220:
                    Console.WriteLine("Received NEGOTIATION_EXPIRE request!");
                    HandleNegotiationExpireRequest(json);
                    break;

                case 3060:
                    HandleVideoSettingsGetRequest(json);
                    break;

                case 3061:
                    Console.WriteLine("Received VIDEO_SETTINGS_SET request!");
                    HandleVideoSettingsSetRequest(json);
                    break;

                default:
                    Console.WriteLine("Unhandled REQUEST message from chat server: " + info.Command);
                    break;
            }
        }

        /// <summary>
        /// Dispatches replies to commands this client sent. Most handlers take the raw JSON, the
        /// logout handler takes the parsed Message, and the show stop and group chat handlers take
        /// nothing. The negotiation replies and 8006 are only logged.
        /// </summary>
        private void HandleResponse(Message info, string json)
        {
            switch (info.CommandInt)
            {
                case 8006:
                    Console.WriteLine("Received CLEAR_CHAT_HISTORY response!");
                    break;

                case 3000:
                    Console.WriteLine("Received PERFORMER_BREAK_START response!");
                    HandleBreakStartResponse(json);
                    break;

                case 3001:
                    Console.WriteLine("Received PERFORMER_BREAK_END response!");
                    HandleBreakEndResponse(json);
                    break;
                case 3015:
                    Console.WriteLine("Received PERFORMER_FAKE_SHOW_START response!");
                    HandleFakeShowStartResponse(json);
                    break;
                case 3016:
                    Console.WriteLine("Received PERFORMER_FAKE_SHOW_END response!");
                    HandleFakeShowEndResponse(json);
                    break;

                case 3007:
                    Console.WriteLine("Received PERFORMER_LOGOUT response!");
                    HandlePerformerLogoutResponse(info);
                    break;

                case 3040:
                    Console.WriteLine("Received PERFORMER_UPDATE_LOGIN_TYPE response!");
                    HandleChangeLoginTypeResponse(json);
                    break;

                case 3004:
                    Console.WriteLine("Received PERFORMER_SHOW_STOP response!");
                    HandlePerformerShowStop();
                    break;

                case 3046:
                    Console.WriteLine("Received PERFORMER_ACCEPT_GROUP_CHAT response!");
                    HandleAcceptGroupChat();
                    break;

                case 3201:
                    Console.WriteLine("Received PERFORMER_NEGOTIATION_ACCEPT response!");
                    break;

                case 3203:
                    Console.WriteLine("Received PERFORMER_NEGOTIATION_COUNTER response!");
                    break;

                case 3202:
                    Console.WriteLine("Received PERFORMER_NEGOTIATION_DECLINE response!");
                    break;

                case 3200:
                    Console.WriteLine("Received PERFORMER_NEGOTIATION_STATUS response!");
                    break;

                default:
                    Console.WriteLine("Unhandled RESPONSE message from chat server: " + info.Command);
                    break;
            }
        }

        /// <summary>
        /// Sends a serialized command to the chat server connection and returns whether it
        /// succeeded. It returns false at once when there is no connection object, and otherwise
        /// returns the result of cs.SendCommand.
        /// </summary>
        public bool SendCommandToCS(byte[] command)
        {
            bool sendCommandSuccess = false;
            if (cs != null)
            {
                sendCommandSuccess = cs.SendCommand(command);
            }
            else
            {
                Console.WriteLine("SendCommandToCS - Failed to send due to null chatsever");
                ErrorManager.LogMessage(5, "SendCommandToCS - Failed to send due to null chatsever");
                return false;
            }

            return sendCommandSuccess;
        }
    }
}
