/*
 * Handlers for chat-server messages and for the performer's own outgoing chat, all sharing App
 * state such as the room state, the show, fake, break, group and party flags, the login-type
 * records and the toy-access list. Incoming JSON is parsed with JsonChat.ParseMessage into a typed
 * request, applied to that shared state and to mainWindow, and sometimes answered through
 * SendCommandToCS with a response built from the same sequence number. HandleRoomStateRequest is
 * the central step: it replies with the current room settings, refreshes earnings stats and
 * detects show start and end by comparing the previous and new room state. Login-type changes
 * rotate pending, current and previous records in HandleChangeLoginTypeResponse, and
 * HandleChangeLoginTypeRequest later reads the previous record to switch back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Web;
using System.Management;

using Performer_Application_v5.x;
using Common.Chat;
using Common.Chat.Messages;
using Common.Util;
using Newtonsoft.Json;

using System.Media;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// Answers a room-state request with the app's current settings, then applies the request's
        /// stats and room state locally; the reply is sent before any local state changes, so it
        /// reflects the settings as they stood before this request.
        /// </summary>
        private void HandleRoomStateRequest(string json)
        {
            var kiirooUserTokens = "";
            // A null parse result stops the handler before any reply is sent, so the server
            // receives no response for that sequence.
            RoomStateRequest req = JsonChat.ParseMessage<RoomStateRequest>(json);
            if (req == null)
            {
                mainWindow.WriteSystemErrorMessage("Failed to update Stats.");
                return;
            }
            var x = 0;
            var lockTaken = false;

            // When every customer may use the toy, the list is sent as the literal "all";
            // otherwise it is the users' tokens joined by commas, for example tokens "11" and "27"
            // give "11,27", and an empty list gives an empty string.
            if (KiirooEnabledForAll == true)
            {
                kiirooUserTokens = "all";
            }
            else
            {
                try
                {
                    // KiirooUsers is also the lock object; Enter with lockTaken guarantees Exit in
                    // the finally only runs if the lock was actually acquired, even when the loop
                    // throws.
                    System.Threading.Monitor.Enter(KiirooUsers, ref lockTaken);
                    for (x = 0; x < KiirooUsers.Count; x++)
                    {
                        kiirooUserTokens = kiirooUserTokens + ((KiirooUser)KiirooUsers[x]).token;
                        // The comma goes only between tokens, never after the last one.
                        if (x + 1 < KiirooUsers.Count)
                        {
                            kiirooUserTokens = kiirooUserTokens + ",";
                        }
                    }
                }
                finally
                {
                    if (lockTaken) System.Threading.Monitor.Exit(KiirooUsers);
                }
            }

            RoomStateResponsePayload resp = new RoomStateResponsePayload
            {
                Success = "True",
                Devices = performer.DevicesInUse.ToString(),
                BlockingGuestChat = BlockingGuestChat && PermissionBlockGuestChat ? "True" : "False",
                BlockingBasicChat = BlockingBasicChat && PermissionBlockBasicChat ? "True" : "False",
                BlockingPaidWhispers = BlockingPaidWhisper ? "True" : "False",
                BlockingFanClubWhispers = BlockingFCWhisper ? "True" : "False",
                BlockingVipWhispers = BlockingVIPWhisper ? "True" : "False",
                LastPing = "",
                VideoHost = VideoHost,
                IngestVideoHost = IngestVideoHost,
                VideoExternal = AllowingVideoExternal && PermissionVideoExternal ? "True" : "False",
                KiirooCallCode = Kiiroo.RoomID,
                KiirooUsers = kiirooUserTokens
            };

            // The response reuses the request's command and sequence number so the server can
            // match the reply to its request.
            SendCommandToCS(JsonChat.CreateResponse(req.Command, req.Sequence, resp));

            TotalCreditsText = req.Data.StatsTotalCredits;
            CreditsFromShowsText = req.Data.StatsShowCredits;

            // Tip credits are not sent directly; they are derived as total minus show minus group
            // credits, for example 500 total, 300 show and 50 group give 150 from tips.
            // Convert.ToInt32 turns a null string into 0 but throws on non-numeric text, which
            // would end the handler here after the reply has already gone out.
            int tot = Convert.ToInt32(req.Data.StatsTotalCredits);
            int show = Convert.ToInt32(req.Data.StatsShowCredits);
            int group = Convert.ToInt32(req.Data.StatsGroupCredits);
            int tips = (tot - show - group);
            CreditsFromTipsText = tips.ToString();

            CreditsFromGroupShowsText = req.Data.StatsGroupCredits;
            NumberOfTipsText = req.Data.StatsNumTips;
            NumberOfShowsText = req.Data.StatsNumShows;

            // Party figures are the difference between running totals and the values saved when
            // the party started, for example 900 credits now and 600 at party start show 300.
            if (IsOnParty)
            {
                PartyTotalCreditsText = (Convert.ToInt32(totalCredits) - Convert.ToInt32(numberOfCreditsAtPartyStart)).ToString();
                PartyNumberOfTipsText = (Convert.ToInt32(numberOfTips) - Convert.ToInt32(numberOfTipsAtPartyStart)).ToString();
            }
            if (IsOnGroup)
            {
                // This check reads GroupCreditsReceivedText and groupReachedGoal before they are
                // overwritten a few lines below, so it works from the values stored by the
                // previous room-state request.
                if (!groupReachedGoal && Convert.ToInt32(GroupCreditsReceivedText) > 0)
                {
                    acceptGroupChatButtonEnabled = true;
                    NotifyChange("AcceptGroupChatButtonEnabled");
                }
                else
                {
                    acceptGroupChatButtonEnabled = false;
                    NotifyChange("AcceptGroupChatButtonEnabled");
                }
                GroupCreditGoalText = req.Data.GroupCreditGoal;
                GroupCreditsReceivedText = req.Data.GroupCreditReceived;

                groupReachedGoal = req.Data.GroupReachedGoal == "true";
                groupShowStarted = req.Data.GroupShowStarted == "true";
                // The remaining seconds come from the show timer once the group show has started
                // and from the countdown before that; int.Parse throws if the chosen field is
                // missing or not numeric.
                groupSecondsRemaining = req.Data.GroupShowStarted == "true" ? int.Parse(req.Data.GroupShowRemaining) : int.Parse(req.Data.GroupCountdownRemaining);

                NotifyChange("GroupLabelText");
                NotifyChange("GroupTimerText");
            }
            // The previous state is kept so the transitions below fire only on a change, not on
            // every repeated request with the same state.
            string prevRoomState = currentRoomState;
            currentRoomState = req.Data.RoomState;
            if (groupShowStarted)
            {
                currentRoomState = "P"; // Treat the Group Chat Show as a Private Show when it starts
                onGroupShow = true;
                NotifyChange("GroupButtonEnabled");
            }
            // A change from "O" to "P" is handled as a show starting; because a started group show
            // is forced to "P" above, this branch also catches the first request after a group
            // show begins.
            if (prevRoomState == "O" && currentRoomState == "P")
            {
                if (IsOnGroup)
                {
                    if (PlayGroupSound)
                    {
                        try
                        {
                            SoundPlayer groupPlayer = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.showStartSound);
                            groupPlayer.Play();
                        }
                        catch (Exception fe)
                        {
                            ErrorManager.LogError(SeverityType.ERROR, "HandleRoomStateRequest() FormatException: groupPlayer " + fe.Message);
                        }
                    }

                    // Unmuting records audioWasMutedBeforeShow so the show-end branch can put the
                    // mute back; without the flag, audio muted before the show would stay unmuted
                    // afterwards.
                    if (AutoUnmuteAudio && AudioMuted)
                    {
                        audioWasMutedBeforeShow = true;
                        SetAudioMuted(false);
                    }

                    mainWindow.ShowGroupUserList();

                    mainWindow.ClearMessages();
                    mainWindow.WriteChat("The Group Chat Show has started!", false);
                }
                else
                {
                    if (PlayShowSound)
                    {
                        try
                        {
                            SoundPlayer showPlayer = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.showStartSound);
                            showPlayer.Play();
                        }
                        catch (Exception fe)
                        {
                            ErrorManager.LogError(SeverityType.ERROR, "HandleRoomStateRequest() FormatException: showPlayer " + fe.Message);
                        }
                    }

                    if (AutoUnmuteAudio && AudioMuted)
                    {
                        audioWasMutedBeforeShow = true;
                        SetAudioMuted(false);
                    }

                    mainWindow.ShowShowUserList();

                    IsOnShow = true;

                    mainWindow.ClearMessages();

                    //Added so new group called Studio Private Multi-User would show this message.
                    Console.WriteLine("Current login Type is a " + currentLoginTypeInfo.groupId + " current show type is a " + req.Data.ShowCategory);
                    // For this login group the message depends on ShowCategory: "P" and "M" each
                    // write their own line, and any other category writes nothing.
                    if (currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_STUDIO_PRIVATE_MULTI_USER)
                    {
                        String showType = req.Data.ShowCategory;

                        if(showType == "P")
                        {
                            mainWindow.WriteChat("A PRIVATE Show has started", false);
                        }
                        else if (showType == "M")
                        {
                            mainWindow.WriteChat("A MULTI_USER Show has started", false);
                        }

    
                    }
                    else
                    {
                        mainWindow.WriteChat("A PAID Show has started", false);
                    }

                    NotifyChange("InShowButtonVisible");
                }
            }
            else if (prevRoomState == "P" && currentRoomState == "O")
            {
                if (PlayGroupSound)
                {
                    try
                    {
                        SoundPlayer showEndPlayer = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.showEndSound);
                        showEndPlayer.Play();
                    }
                    catch (Exception fe)
                    {
                        ErrorManager.LogError(SeverityType.ERROR, "HandleRoomStateRequest() FormatException: showEndPlayer " + fe.Message);
                    }
                }
                else if (PlayShowSound)
                {
                    try
                    {
                        SoundPlayer showEndPlayer = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.showEndSound);
                        showEndPlayer.Play();
                    }
                    catch (Exception fe)
                    {
                        ErrorManager.LogError(SeverityType.ERROR, "HandleRoomStateRequest() FormatException: showEndPlayer " + fe.Message);
                    }
                }

                mainWindow.ClearMessages();
                mainWindow.ShowPublicUserList();
                mainWindow.ClearShowUserLists();

                // Both branches stop customer videos, clear the show flag and restore a pre-show
                // mute; only the non-fake branch also sets the after-show timer and limbo flag.
                if (IsOnFake)
                {
                    StopAllCustomerVideos();
                    IsOnShow = false;
                    NotifyChange("InShowButtonVisible");
                    if (AutoUnmuteAudio && audioWasMutedBeforeShow)
                    {
                        audioWasMutedBeforeShow = false;
                        SetAudioMuted(true);
                    }
                }
                else
                {
                    // Same 30-second delay that HandleFakeShowEndResponse uses.
                    afterShowTimer = 30;
                    DoLimbo = true;    // Set bool to start timer

                    StopAllCustomerVideos();
                    IsOnShow = false;
                    NotifyChange("InShowButtonVisible");
                    if (AutoUnmuteAudio && audioWasMutedBeforeShow)
                    {
                        audioWasMutedBeforeShow = false;
                        SetAudioMuted(true);
                    }
                }
            }

            // The toy tab is recomputed on every room-state request; the branches are checked in
            // order and the first match wins, so the "not in a show" case takes priority over the
            // all-users and selected-users cases.
            if (IsOnKiiroo == true)
            {
                // Outside a show, outside party-chat login and outside a group show, the user list
                // and enable button are hidden and only disconnect remains available.
                if (IsOnShow == false && (currentLoginTypeInfo.groupId != SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_PARTY_CHAT) && !IsOnGroupShow)
                {
                    kiirooUserListView = false;
                    kiirooEnableButton = false;
                    kiirooDisconnectButton = true;
                    kiirooInstructions = "You must be in a show or in Party Chat to use your Kiiroo.";
                }
                else if (IsOnShow == true && (currentRoomState == "P") && currentLoginTypeInfo.groupId != SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_BASIC && currentLoginTypeInfo.groupId != SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_STUDIO_PRIVATE_MULTI_USER)
                {
                    kiirooUserListView = false;
                    kiirooEnableButton = false;
                    kiirooDisconnectButton = false;
                    kiirooInstructions = "You are in a private show where the customer is allowed to interact with your Kiiroo device.";

                }
                else if (IsOnShow == true && (currentRoomState == "P") && currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_STUDIO_PRIVATE_MULTI_USER)
                {
                    kiirooUserListView = true;
                    kiirooEnableButton = true;
                    kiirooDisconnectButton = true;
                    kiirooInstructions = "Only users you have selected are currently allowed to interact with your Kiiroo device. You can enable all users by selecting the 'Enable All' button.";
                }
                else if (IsOnShow == true && (currentRoomState == "P") && currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_BASIC)
                {
                    kiirooUserListView = true;
                    kiirooEnableButton = true;
                    kiirooDisconnectButton = true;
                    kiirooInstructions = "Only users you have selected are currently allowed to interact with your Kiiroo device. You can enable all users by selecting the 'Enable All' button.";
                }
                else if (KiirooEnabledForAll == true)
                {
                    kiirooUserListView = false;
                    kiirooEnableButton = false;
                    kiirooDisconnectButton = true;
                    kiirooInstructions = "All customers are currently allowed to interact with your Kiiroo device.";
                }
                else if (KiirooUsers.Count > 0)
                {
                    kiirooInstructions = "Only users you have selected are currently allowed to interact with your Kiiroo device. You can enable all users by selecting the 'Enable All' button.";
                    kiirooUserListView = true;
                    kiirooEnableButton = true;
                    kiirooDisconnectButton = true;
                }
                else
                {
                    kiirooInstructions = "To give a customer access to interact with your Kiiroo device you can righ-click on their username in your user list and select 'Allow Kiiroo Access'.";
                    kiirooUserListView = true;
                    kiirooEnableButton = true;
                    kiirooDisconnectButton = true;
                }
                // The backing fields were set directly, so these notifications are what make the
                // bound controls pick up the new values before the tab is refreshed.
                NotifyChange("KiirooUserListView");
                NotifyChange("KiirooEnableButton");
                NotifyChange("KiirooDisconnectButton");
                NotifyChange("KiirooInstructions");
                mainWindow.KiirooTab.Refresh();
            }
        }



        /// <summary>
        /// Reads the chat box, applies emoji replacement, checks whether chatting is allowed in the
        /// current mode, then sends either a whisper or a public chat and echoes it locally.
        /// </summary>
        public void HandlePerformerChatMessageRequest()
        {
            String inputStr = mainWindow.chatTextBox.Text.Trim();
            if (inputStr == "" || inputStr == null)
                return;
            //Emoji replacement
            string outputStr = inputStr;
            // For each row of ChatConst.emojis, every occurrence of the row's column 3 text is
            // replaced with its column 0 text, using ordinal comparison; only the outgoing text
            // changes, while the local echo below uses the unreplaced input.
            for (int x = 0; x < ChatConst.emojis.GetLength(0); x++)
            {
                if (outputStr.IndexOf(ChatConst.emojis[x, 3], StringComparison.Ordinal) >= 0)
                {
                    outputStr = outputStr.Replace(ChatConst.emojis[x, 3], ChatConst.emojis[x, 0]);
                }
            }

            //Verify chatting is allowed (or necessary)
            if (currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_SEMI_PRIVATE && !IsOnShow)
            {
                StandardDialogs.ShowError("Chatting is only available during a paid Semi-Private show.\n", "No chat available");
                return;
            }
            else if (IsOnFake && !IsOnShow)
            {
                StandardDialogs.ShowError("You can't chat during a Fake Show.", "No chat available");
                return;
            }
            else if (IsOnFake)
            {
                if (currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_EXTERNAL_CAM ||
                    currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_GIFT_SHO ||
                    currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_ONDEMAND_SHO ||
                    currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_NO_CHAT)
                {
                    StandardDialogs.ShowError("You can't chat during Busy Mode.", "No chat available");
                    return;
                }
            }

            if (outputStr.Length > 0)
            {
                // In a semi-private show every message must be a whisper: with exactly one
                // customer the text is rewritten as "/name text", for example "hi" to customer bob
                // becomes "/bob hi"; with several customers the message is refused.
                if (IsOnShow && currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_SEMI_PRIVATE && outputStr[0] != '/')
                {
                    //For semi-private, user must whisper a specific user
                    int customerCount = mainWindow.CustomerListView.Items.Count;
                    if (customerCount == 0)
                    {
                        //Do nothing; clientChat code will handle this message being sent as an attempt to start a private show
                    }
                    else if (customerCount == 1)
                    {
                        //They must be whispering to this customer
                        SysCustomer cust = (SysCustomer)mainWindow.CustomerListView.Items[0];
                        if (cust != null)
                        {
                            outputStr = "/" + cust.Username + " " + outputStr;
                            inputStr = "/" + cust.Username + " " + inputStr;
                        }
                    }
                    else //(customerCount > 1)
                    {
                        StandardDialogs.ShowError("You must address a specific user to send the message to. Do this by whispering (/username).\nYou can use the whisper shortcuts by double-clicking on a customer name in the userlist, right-click on a user and select Whisper, or by clicking the users time-left button in the toolbar.", "Must whisper");
                        return; //Don't send the chat
                    }
                }

                // The whisper branch is chosen from the input, which the semi-private rewrite
                // above prefixes as well, so an auto-addressed message goes out as a whisper.
                if (inputStr[0] == '/') //Send whisper
                {
                    if (!IsOnShow && !ConfigInfo.permissionPerformerWhisper)
                    {
                        StandardDialogs.ShowError("At the request of your studio, you are not currently allowed to whisper in open.", "Whisper Blocked By Studio");
                        return;
                    }

                    // The target name is the text between the slash and the first space, for
                    // example "/bob hi there" gives spaceIdx 4, target "bob" and message "hi
                    // there"; input with no space sends nothing, but the chat box is still cleared
                    // below.
                    int spaceIdx = inputStr.IndexOf(' ');
                    if (spaceIdx > 0)
                    {
                        string targetUsername = inputStr.Substring(1, spaceIdx - 1);

                        mainWindow.WriteChat("modelBubble", performer.Name + " (" + targetUsername + "): " + inputStr.Substring(spaceIdx + 1), false);

                        ChatMessageRequestPayload chatMessageRequest = new ChatMessageRequestPayload
                        {
                            MessageText = outputStr.Substring(spaceIdx + 1),
                            Recipient = targetUsername
                        };
                        byte[] chatMessage;
                        // CreateRequest fills chatMessage as an out parameter with the encoded
                        // request that SendCommandToCS sends.
                        JsonChat.CreateRequest(MessageType.PERFORMER_WHISPER_MESSAGE, chatMessageRequest, out chatMessage);
                        SendCommandToCS(chatMessage);

                        mainWindow.Refresh();
                    }
                }
                else //Send chat
                {
                    mainWindow.WriteChat("modelBubble", performer.Name + ": " + inputStr, false);

                    ChatMessageRequestPayload chatMessageRequest = new ChatMessageRequestPayload
                    {
                        MessageText = outputStr
                    };
                    byte[] chatMessage;
                    JsonChat.CreateRequest(MessageType.PERFORMER_CHAT_MESSAGE, chatMessageRequest, out chatMessage);
                    SendCommandToCS(chatMessage);
                }
                // A failure to clear the box is logged and written to the console only, so the
                // message already sent is not affected.
                try
                {
                    mainWindow.chatTextBox.Clear();
                }
                catch (Exception e)
                {
                    ErrorManager.LogError(SeverityType.ERROR, "Error clearing the data text on the SendChatInputWebBrowser -- " + e.Message);
                    Console.WriteLine("Error clearing the data text on the SendChatInputWebBrowser -- " + e.Message);
                }
            }
            mainWindow.chatTextBox.Focus();
            mainWindow.Refresh();
        }

        /// <summary>
        /// Sets IsOnFake from the server's answer; the handler reads req.Data without a null check.
        /// </summary>
        private void HandleFakeShowStartResponse(string json)
        {
            GenericResponse resp = JsonChat.ParseMessage<GenericResponse>(json);
            if (resp.Data.Success == "true")
            {
                IsOnFake = true;
                ShowActionMessage("Fake show started.");
            }
            else
            {
                IsOnFake = false;
                ShowActionMessage("Fake show failed to start, try again, should it fail again please wait 10secs before trying again.");
            }
            System.Console.WriteLine("GOT A PERFORMER START FAKE SHOW RESPONSE!");
        }

        private void HandleFakeShowEndResponse(string json)
        {
            GenericResponse resp = JsonChat.ParseMessage<GenericResponse>(json);
            // Only an exact lowercase "true" counts as success; on failure IsOnFake is set back to
            // true so the app still treats the fake show as running.
            if (resp.Data.Success == "true")
            {
                afterShowTimer = 30; // Make it 30 sec. before showing online video.
                DoLimbo = true;    // Set bool to start timer

                IsOnFake = false;
                ShowActionMessage("Fake show ended.");
                // forceFakeShowToEnd is consumed here: the extra notice is written once and the
                // flag is reset so later fake-show ends do not repeat it.
                if (forceFakeShowToEnd)
                {
                    mainWindow.WriteSystemMessage("Fake Chat ended because you have not meet the requirements to continue using Fake Chat.");
                    forceFakeShowToEnd = false;
                }
            }
            else
            {
                IsOnFake = true;
                ShowActionMessage("Fake show failed to end, try again, should it fail again please wait 10secs before trying again.");
            }
            System.Console.WriteLine("GOT A PERFORMER END FAKE SHOW RESPONSE!");
        }

        /// <summary>
        /// On success marks the break and records timeStartedBreak; on failure nothing changes and
        /// no message is shown.
        /// </summary>
        private void HandleBreakStartResponse(string json)
        {
            GenericResponse resp = JsonChat.ParseMessage<GenericResponse>(json);
            if (resp.Data.Success == "true")
            {
                IsOnBreak = true;
                ShowActionMessage("You are now on a break.");

                timeStartedBreak = DateTime.Now;
            }
            System.Console.WriteLine("GOT A PERFORMER START BREAK RESPONSE!");
        }

        /// <summary>
        /// On success clears the break flag; a failed response leaves IsOnBreak true with no
        /// message.
        /// </summary>
        private void HandleBreakEndResponse(string json)
        {
            GenericResponse resp = JsonChat.ParseMessage<GenericResponse>(json);
            if (resp.Data.Success == "true")
            {
                IsOnBreak = false;
                ShowActionMessage("You are now back online after a break.");
            }
            System.Console.WriteLine("GOT A PERFORMER END BREAK RESPONSE!");
        }

        /// <summary>
        /// Finds the pending request whose sequence matches this response, signals its wait handle
        /// and removes it, all under the pendingRequests lock.
        /// </summary>
        private void HandlePerformerLogoutResponse(Message info)
        {
            var lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(pendingRequests, ref lockTaken);
                // Clear the current pending request...
                foreach (PendingRequest pendingReq in pendingRequests)
                {
                    if (pendingReq.Sequence == info.SequenceInt)
                    {
                        pendingReq.EventHandle.Set(); // Tell the event waiting in EndSessionAndLogOutApp that we are about to die...
                        // The loop breaks right after Remove because continuing to enumerate a
                        // modified collection would throw.
                        pendingRequests.Remove(pendingReq);
                        break;
                    }
                }
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(pendingRequests);
            }
            System.Console.WriteLine("GOT A PERFORMER LOGOUT RESPONSE!");
        }

        /// <summary>
        /// Writes an incoming chat line only when its in-show flag matches IsOnShow, then plays the
        /// boost or tip sound for it.
        /// </summary>
        private void HandleChatMessageRequest(string json)
        {
            ChatMessageRequest req = JsonChat.ParseMessage<ChatMessageRequest>(json);
            if (req == null)
                return;

            // Convert.ToBoolean accepts "true" or "false" in any case and turns null into false;
            // other text throws.
            bool reqInShow = Convert.ToBoolean(req.Data.InShow);
            if (reqInShow == IsOnShow)
            {
                mainWindow.WriteChat(req.Data.FontClass, req.Data.Nickname + ": " + req.Data.MessageText, AllowRewards, req.Data.Status, req.Data.Level);
            }
            else if (reqInShow && !IsOnShow)
            {
                ErrorManager.LogError(SeverityType.WARNING, logHeader + "Received CHAT_SERVER_CHAT that's tagged for show, but no show is going on: " + json);
                ServerErrorReporter.ReportError(628, "model_id=" + performer.Id +
                "&server=" + GetChatServerName() +
                "&error_text=" + System.Web.HttpUtility.UrlEncode(json));
            }

            // Sounds are chosen from FontClass independently of whether the line was displayed
            // above.
            if (req.Data.FontClass == "powerBoost")
            {
                System.Console.WriteLine("HandleChatMessageRequest: POWERBOOST: req.Data.NickName = ( {0} ) and req.Data.FontClass = ( {1} )", req.Data.Nickname, req.Data.FontClass);
                if (PlayBoostSound)
                {
                    try
                    {
                        SoundPlayer player = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.boostSound);
                        player.Play();
                    }
                    catch (Exception e)
                    {
                        ServerErrorReporter.ReportError(705, "model_id=" + performer.Id + "&error_text=boost Error=" + e.Message);
                    }
                }
            }
            else if ((req.Data.FontClass.IndexOf("tip") >= 0) && (PlayPledgeSound) && (req.Data.Nickname.ToLower() != "tip"))
            {
                try
                {
                    int soundIndex = GetPledgeSoundIndex();
                    // GetPledgeSoundIndex picks the sound: 0 plays pledgeSound2 and every other
                    // value plays pledgeSound1.
                    if (soundIndex == 0)
                    {
                        SoundPlayer player = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.pledgeSound2);
                        player.Play();
                    }
                    else
                    {
                        SoundPlayer player = new SoundPlayer(Performer_Application_v5.x.Properties.Resources.pledgeSound1);
                        player.Play();
                    }
                }
                catch (Exception e)
                {
                    ServerErrorReporter.ReportError(705, "model_id=" + performer.Id + "&error_text=" + req.Data.Nickname.ToLower() + " Error=" + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs the tip animation and plays a sound whose choice depends on the credit amount and
        /// the category, which defaults to "tip" when missing.
        /// </summary>
        private void HandleChatTipSoundRequest(string json)
        {
            ChatTipRequest req = JsonChat.ParseMessage<ChatTipRequest>(json);
            if (req == null)
            {
                return;
            }

            // Convert.ToInt32 gives 0 for a null NumberCredits, which plays no tip sound because
            // of the amount check below.
            int amount = Convert.ToInt32(req.Data.NumberCredits);

            var category = req.Data.Category != null ? req.Data.Category : "tip";

            if (AllowTipAnimation)
            {
                try
                {
                    Object[] args = { amount, category };
                    // The script call is marshalled to the UI thread with Invoke, which blocks
                    // until it finishes; any exception is swallowed so the sound below still
                    // plays.
                    this.Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                    {
                        mainWindow.webBrowserChat.InvokeScript("handleTip", args);
                    }));
                }
                catch (Exception)
                {
                }
            }

            if (category == "vote")
            {
                // For votes, the free-vote preference only gates amounts of 10 or less; amounts
                // above 10 always play, for example 5 plays only when PlayFreeVoteSound is on
                // while 25 always plays.
                if (PlayFreeVoteSound && amount <= 10) // Check for play free vote sound preference
                {
                    this.PlaySound(amount);
                }
                else if (amount > 10)
                {
                    this.PlaySound(amount);
                }
            }
            else
            {
                // Other categories play only when PlayTipSound is on and the amount is above 1, so
                // a 1-credit tip is silent.
                if (PlayTipSound && amount > 1)
                {
                    this.PlaySound(amount);
                }
            }
        }

        /// <summary>
        /// Same show-flag matching and 628 reporting as HandleChatMessageRequest, with "(whisper)"
        /// added after the nickname and no sounds.
        /// </summary>
        private void HandleChatWhisperMessageRequest(string json)
        {
            ChatMessageRequest req = JsonChat.ParseMessage<ChatMessageRequest>(json);
            if (req == null)
                return;
            bool reqInShow = Convert.ToBoolean(req.Data.InShow);
            if (reqInShow == IsOnShow)
            {
                mainWindow.WriteChat(req.Data.FontClass, req.Data.Nickname + " (whisper): " + req.Data.MessageText, AllowRewards, req.Data.Status, req.Data.Level);
            }
            else if (reqInShow && !IsOnShow)
            {
                ErrorManager.LogError(SeverityType.WARNING, logHeader + "Received CHAT_SERVER_WHISPER that's tagged for show, but no show is going on: " + json);
                ServerErrorReporter.ReportError(628, "model_id=" + performer.Id +
                "&server=" + GetChatServerName() +
                "&error_text=" + System.Web.HttpUtility.UrlEncode(json));
            }
            System.Console.WriteLine("GOT A CHAT_SERVER_WHISPER RESPONSE!");
        }

        private void HandleChangeLoginTypeRequest(string json)
        {
            // Make sure we are on the UI thread before calling HandleChangeLoginTypeRequest()
            if (!Dispatcher.CheckAccess())
            {
                // When called off the UI thread, the method re-invokes itself on the dispatcher
                // with the same json and returns; the second call passes CheckAccess and runs the
                // body.
                Dispatcher.Invoke(new HandleChangeLoginRequestDelegate(HandleChangeLoginTypeRequest), new object[] { json });

                return;
            }

            System.Console.WriteLine("GOT A PERFORMER CHANGE LOGIN_TYPE REQUEST - HandleChangeLoginTypeRequest!");
            // Switches back to the login type saved in previousLoginTypeInfo; the group or party
            // flags and tabs are reset even if SwitchLoginType reports failure.
            if (IsOnGroup)
            {
                if (!SwitchLoginType(previousLoginTypeInfo.id, (int)previousLoginTypeInfo.groupId, previousLoginTypeInfo.typeText))
                    mainWindow.WriteSystemErrorMessage("Failed to switch login type.");
                HandlePerformerEndGroup();
                IsOnGroup = false;
                ViewGroupTab();
            }
            else if (IsOnParty)
            {
                if (!SwitchLoginType(previousLoginTypeInfo.id, (int)previousLoginTypeInfo.groupId, previousLoginTypeInfo.typeText))
                    mainWindow.WriteSystemErrorMessage("Failed to switch login type.");

                IsOnParty = false;
                ViewPartyTab();
            }
        }

        /// <summary>
        /// Applies a login-type change the server accepted, using the pending record set before the
        /// request was sent.
        /// </summary>
        private void HandleChangeLoginTypeResponse(string json)
        {
            // Make sure we are on the UI thread before calling HandleChangeLoginTypeResponse()
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new HandleChangeLoginResponseDelegate(HandleChangeLoginTypeResponse), new object[] { json });

                return;
            }

            GenericResponse resp = JsonChat.ParseMessage<GenericResponse>(json);
            if (resp.Data.Success == "true")
            {
                // Update current login type info...
                previousLoginTypeInfo.id = currentLoginTypeInfo.id;
                previousLoginTypeInfo.groupId = currentLoginTypeInfo.groupId;
                previousLoginTypeInfo.typeText = currentLoginTypeInfo.typeText;

                currentLoginTypeInfo.id = pendingLoginTypeInfo.id;
                currentLoginTypeInfo.groupId = pendingLoginTypeInfo.groupId;
                currentLoginTypeInfo.typeText = pendingLoginTypeInfo.typeText;

                ShowActionMessage("You are now using login-type " + currentLoginTypeInfo.typeText);

                // The mode is chosen by comparing typeText to exact strings, so a server label
                // that differs from "Group Show" or "Party Chat" is treated as a regular type.
                if (currentLoginTypeInfo.typeText == "Group Show")
                {
                    IsOnGroup = true;
                    IsOnParty = false;
                    ViewGroupTab();
                }
                else if (currentLoginTypeInfo.typeText == "Party Chat")
                {
                    IsOnGroup = false;
                    IsOnParty = true;
                    ViewPartyTab();
                }
                else if (previousLoginTypeInfo.typeText == "Party Chat" ||
                  previousLoginTypeInfo.typeText == "Group Show")
                {
                    // Coming back off of a group show or party show
                    ShowActionMessage("You are being moved back into a Public Room.");
                    HandlePerformerShowStop();
                    IsOnGroup = false;
                    IsOnParty = false;
                    ViewGroupTab();
                    ViewPartyTab();
                }

                // Group and party types are never saved as the login type to restore, so the saved
                // setting always keeps the last regular type.
                if (currentLoginTypeInfo.groupId != SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_PARTY_CHAT && currentLoginTypeInfo.groupId != SysPerformer.PERFORMER_LOGIN_GROUP.GROUP_ID_GROUP_SHOW)
                {
                    Performer_Application_v5.x.Properties.Settings.Default.LoginTypeId = currentLoginTypeInfo.id;
                    Performer_Application_v5.x.Properties.Settings.Default.Save();
                }

                // Every successful change is reported with code 640 and the old and new type
                // names, URL-encoded.
                ServerErrorReporter.ReportError(640, "model_id=" + performer.Id +
                "&server=" + cs.PublicName +
                "&error_text=" + System.Web.HttpUtility.UrlEncode(previousLoginTypeInfo.typeText + " -> " + currentLoginTypeInfo.typeText));
            }
            else
            {
                // Let performer know login-type change failed...
                ShowActionMessage(resp.Data.ErrorText);
            }
            System.Console.WriteLine("GOT A PERFORMER CHANGE LOGIN_TYPE RESPONSE!");
        }

        /// <summary>
        /// Only logs the request; the topic is not applied.
        /// </summary>
        private void HandleUpdateTopicRequest(string json)
        {
            System.Console.WriteLine("GOT A PERFORMER_UPDATE_TOPIC REQUEST!");
        }

        /// <summary>
        /// Adds a customer to the public user list, first looking up whether a note exists for that
        /// nickname, then raises the peak customer count when the list grows past it.
        /// </summary>
        private void HandleCustomerAddRequest(string json)
        {
            CustomerAddRequest req = JsonChat.ParseMessage<CustomerAddRequest>(json);

            ErrorManager.LogMessage(SeverityType.DEBUG, "HandleCustomerAddRequest - " + json.ToString());

            var oldNote = false;
            // A null, empty or "8" customer type skips the note lookup, leaving oldNote false.
            if (req.Data.CustomerType != null && req.Data.CustomerType != "" && req.Data.CustomerType != "8")
            {
                oldNote = FindCustomerWithNote(req.Data.NickName.ToLower());
                ErrorManager.LogMessage(SeverityType.DEBUG, string.Format("HandleCustomerAddRequest - Customer {0} has a note {1}.", req.Data.NickName, oldNote.ToString()));
            }

            mainWindow.AddCustomer(SysCustomer.CreateCustomer(req.Data, oldNote, AllowRewards, AllowReferred, false));

            ErrorManager.LogMessage(SeverityType.DEBUG, string.Format("HandleCustomerAddRequest - Customer {0} was added to public userlist", req.Data.NickName));

            // MaxCustomersText holds the highest list size seen, for example with "12" stored and
            // 13 customers listed it becomes "13"; Convert.ToInt32 turns a null value into 0.
            if (mainWindow.CustomerListView.Items.Count > Convert.ToInt32(MaxCustomersText))
            {
                MaxCustomersText = mainWindow.CustomerListView.Items.Count.ToString();
            }

            ErrorManager.LogMessage(SeverityType.DEBUG, "CUSTOMER_ADD - request complete!");
        }

        private void HandleCustomerRemoveRequest(string json)
        {
            CustomerRemoveRequest req = JsonChat.ParseMessage<CustomerRemoveRequest>(json);

            ErrorManager.LogMessage(SeverityType.DEBUG, "HandleCustomerRemoveRequest - " + json.ToString());

            // Removal is by the numeric token; int.Parse throws on a missing or non-numeric token
            // before anything is removed.
            mainWindow.RemoveCustomer(int.Parse(req.Data.Token));

            ErrorManager.LogMessage(SeverityType.DEBUG, string.Format("HandleCustomerRemoveRequest - Customer {0} was removed from public userlist", req.Data.NickName));

            ErrorManager.LogMessage(SeverityType.DEBUG, "CUSTOMER_REMOVE - request complete!");
        }

        /// <summary>
        /// Monitor entries are added only while ShowExtraInfo is on; otherwise the message is
        /// ignored without being parsed.
        /// </summary>
        private void HandleMonitorAddRequest(string json)
        {
            if (ShowExtraInfo)
            {
                MonitorAddRequest req = JsonChat.ParseMessage<MonitorAddRequest>(json);
                mainWindow.AddCustomer(SysCustomer.CreateMonitor(req.Data, AllowRewards));
            }
        }

        /// <summary>
        /// Removal is also skipped while ShowExtraInfo is off, so a monitor added earlier stays
        /// listed if the setting was turned off in between.
        /// </summary>
        private void HandleMonitorRemoveRequest(string json)
        {
            if (ShowExtraInfo)
            {
                MonitorRemoveRequest req = JsonChat.ParseMessage<MonitorRemoveRequest>(json);
                mainWindow.RemoveCustomer(int.Parse(req.Data.Token));
                System.Console.WriteLine("GOT A MONITOR_REMOVE REQUEST!");
            }
        }

        /// <summary>
        /// Adds a customer to the group user list; unlike the public add, only type "8" skips the
        /// note lookup, so a null or empty type still performs it.
        /// </summary>
        private void HandleCustomerAddGroupChatRequest(string json)
        {
            CustomerAddGroupChatRequest req = JsonChat.ParseMessage<CustomerAddGroupChatRequest>(json);

            ErrorManager.LogMessage(SeverityType.DEBUG, "HandleCustomerAddGroupChatRequest - " + json.ToString());

            var oldNote = false;
            if (req.Data.CustomerType != "8")
            {
                oldNote = FindCustomerWithNote(req.Data.Username.ToLower());
                ErrorManager.LogMessage(SeverityType.DEBUG, string.Format("HandleCustomerAddGroupChatRequest - Customer {0} has a note {1}.", req.Data.Username, oldNote.ToString()));
            }

            mainWindow.AddGroupCustomer(SysCustomer.CreateCustomer(req.Data, oldNote, AllowRewards, AllowReferred, false));

            ErrorManager.LogMessage(SeverityType.DEBUG, string.Format("HandleCustomerAddGroupChatRequest - Customer {0} was added to group userlist", req.Data.Username));

            System.Console.WriteLine("CUSTOMER_ADD_GROUP_CHAT request complete!");
        }





    }
}
