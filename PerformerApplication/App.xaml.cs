/*
 * Handles the performer-side session actions that run on the WPF UI thread: switching interactive
 * devices, setting the room topic, starting and stopping chat, penalties and alerts sent to the
 * chat server, and switching between tabs. Going online follows a fixed order. StartChat starts
 * the selected broadcaster, shows the rules dialog, waits for the broadcast, starts a chat server
 * through a ChatManager (falling back to other managers) and then connects cs to it. Most server
 * actions build a JSON request with JsonChat.CreateRequest and pass the bytes to SendCommandToCS,
 * so they depend on cs being set by StartChat. Methods that may be called from worker threads
 * re-invoke themselves through the Dispatcher before they touch mainWindow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using System.Media;
using System.Web;
using System.Windows.Controls;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using Common.Chat;
using Common.Chat.Messages;
using Common.Util;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class App : Application, INotifyPropertyChanged
    {
        // Delegate for ToggleInteractiveDevice
        delegate void ToggleInteractiveDeviceDelegate(int deviceID);

        #region EVENTHANDLERS
        // This method is called when toggling an interactive device. When turing a device ON, if necessary, 
        // the agreement to device's terms is shown and if agree is clicked associated device is turned ON. When turning ON Kiiroo devices,
        // first a check is made to see if Kiiroo main software is running. If not, the user is prompted to run the software and try again.
        // When turning a device OFF, if another device than the device namded in deviceType is on, it is turned OFF
        public void ToggleInteractiveDevice(int deviceID)
        {
            // Called off the UI thread, the method re-runs itself synchronously on the dispatcher
            // and returns. Every UI access below therefore happens on the UI thread only.
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.Invoke(new ToggleInteractiveDeviceDelegate(ToggleInteractiveDevice), new object[] { deviceID });
                return;
            }

            // Only one device may be active. A different device that is already on is switched off
            // before any terms are shown, so declining the new device's terms leaves no device
            // active. Example: device 1 on, toggle 16 → device 1 is switched off here first.
            if (performer.GetDevicesInUse() != 0)
            {
                if (performer.GetDevicesInUse() != deviceID)
                {
                    performer.SetDeviceNotInUse(performer.GetDevicesInUse());
                }
            }

            // Stays true for the off path. On the on path it is overwritten by the agreement call,
            // and later by the connection check for devices 2 and 4.
            bool deviceInUse = true;
            //if we are not switching the device off
            if (performer.GetDeviceInUse(deviceID) == false)
            {
                // Make web service call to determine if the performer has agreements associated with toggling the interactive device on/off.
                deviceInUse = WebServices.GetWebInteractiveDeviceAgreement(performer.Id, deviceID, performer.WebserviceKey, out ArrayList agreements);
                // A failed or empty fetch only shows an error. Execution continues into the
                // agreement loop and the device checks that follow.
                if (deviceInUse == false || agreements.Count == 0)
                {
                    // Show error in retrieving terms messsage.
                    StandardDialogs.ShowError("Unable to fetch agreements associated with the ShockSpot device.", "Agreement Error");
                }

                // Show the agreement form that has the terms and asks the performer to agree them.
                foreach (SysPerformer.DeviceAgreement agreement in agreements)
                {
                    // One terms dialog is shown per agreement, in the order returned. A close or a
                    // decline on any of them returns at once, so HandleDeviceMenu is not called
                    // and the menu flags are left as they were.
                    InteractiveDeviceTermsForm iDeviceForm = new InteractiveDeviceTermsForm(performer.WebserviceKey);
                    iDeviceForm.Agreement = agreement;
                    DialogResult = iDeviceForm.ShowDialog();

                    // If the performer disagree with a terms, the interactive device is not turned ON
                    if (DialogResult == null || DialogResult.Value == false)
                    {
                        deviceInUse = false;
                        return;
                    }
                }

                // Devices 2 and 4 both need Kiiroo.Init to succeed before they count as on. No
                // other device has a connection check here.
                if (deviceInUse == true && (deviceID == 2 || deviceID == 4))
                {
                    bool TryingToInitKiiroo = true;

                    // Retries until Init succeeds or the performer picks Cancel. After a Cancel,
                    // deviceInUse stays false, so the device is marked not in use below.
                    while (TryingToInitKiiroo)
                    {

                        MessageForm kiirooMessageForm = new MessageForm("Initializing Kiiro", "Attempting to connect to the kiiro software. This might take a few seconds...");
                        kiirooMessageForm.Show();
                        // The progress form stays up during Init. Close(250) is called right
                        // after, whatever the result.
                        deviceInUse = Kiiroo.Init(performer.Id);
                        kiirooMessageForm.Close(250);

                        if (!deviceInUse)
                        {
                            string msg = "Your Kiiroo software doesn't appear to be running. Please start the software and click 'OK' to proceed.";
                            string title = "Start Kiiroo Software";
                            MessageBoxButton btn = MessageBoxButton.OKCancel;
                            MessageBoxImage img = MessageBoxImage.Error;
                            if (MessageBox.Show(msg, title, btn, img) == MessageBoxResult.Cancel)
                            {
                                TryingToInitKiiroo = false;
                            }
                        }
                        else
                        {
                            TryingToInitKiiroo = false;
                        }
                    }
                }

                // Value 16 additionally starts the 15-second feelAppTimer and sets FeelAppActive.
                // A failed switch-on of 16 only clears FeelAppActive.
                if (deviceInUse == true)
                {
                    performer.SetDeviceInUse(deviceID);
                    if ( deviceID == 16)
                    {
                        feelAppTimer.Start();
                        FeelAppActive = true;
                    }
                }
                else
                {
                    performer.SetDeviceNotInUse(deviceID);
                    if (deviceID == 16)
                    {
                        FeelAppActive = false;
                    }
                }

            }
            else
            {
                // Reached when the device was already on, so toggling it a second time turns it
                // off. Example: device 1 on, toggle 1 → this runs and GetDevicesInUse becomes 0
                // before HandleDeviceMenu.
                performer.SetDeviceNotInUse(deviceID);
            }


            // The Kiiroo tab is selected only while device 2 or 4 is the one in use. The two change
            // notifications refresh bindings on KiirooStatus and KiirooDevice.
            if (performer.GetDevicesInUse() == 2 || performer.GetDevicesInUse() == 4)
            {
                Console.WriteLine("Kiiroo Control Should be VISIBLE");

                IsOnKiiroo = true;
                mainWindow.TabViewer.SelectedItem = mainWindow.KiirooTab;
                NotifyChange("KiirooStatus");
                NotifyChange("KiirooDevice");
            }
            else
            {
                // The view returns to the stats tab only when the Kiiroo flag was set. Switching
                // between non-Kiiroo devices leaves the selected tab alone.
                if (IsOnKiiroo)
                {
                    Console.WriteLine("Kiiroo Control Should NOT be visible");

                    IsOnKiiroo = false;
                    mainWindow.TabViewer.SelectedItem = mainWindow.StatsTab;
                }
            }

            // Rebuilds every device menu flag from the device that ended up in use. This includes
            // 0 when the toggle left nothing on.
            HandleDeviceMenu(performer.GetDevicesInUse());

        }



        // This method handles UI stuff related to the problem device menu availability of interactive device in use,
        // i.e. if ShockSpot is being used only ShockSpot can be selected from the Devices menu etc.
        public void HandleDeviceMenu(int deviceInUse)
        {
            string deviceName;
            // Expects one of the single values 1, 2, 4, 8 or 16. Any other value, including 0,
            // takes the last branch, clears every flag and writes no system message.
            if (deviceInUse == 1)
            {
                // Enable ShockSpot menu button in Interactive Devices menu, disable other menu items
                IsOnShockSpot = true;
                IsOnKiiroo = false;
                IsOnOnyx = false;
                IsOnPearl = false;
                IsOnOhMiBod = false;
                IsOnFeelApp = false;
                deviceName = "ShockSpot";
                ShowActionMessage("Interactive Device '" + deviceName + "' can now be used.");
            }
            else if (deviceInUse == 2)
            {
                // Enable Onyx menu button in Interactive Devices menu, disable other menu items (KiiroControl available as it is a needed prerequisite to activate Onyx)
                IsOnShockSpot = false;
                // Devices 2 and 4 also set IsOnKiiroo, so the shared control stays available for
                // both.
                IsOnKiiroo = true;
                IsOnOnyx = true;
                IsOnPearl = false;
                IsOnOhMiBod = false;
                IsOnFeelApp = false;
                deviceName = "Onyx";
                ShowActionMessage("Interactive Device '" + deviceName + "' can now be used.");
            }
            else if (deviceInUse == 4)
            {
                // Enable Pearl menu button in Interactive Devices menu, disable other menu items (KiiroControl available as it is a needed prerequisite to activate Pearl)
                IsOnShockSpot = false;
                IsOnKiiroo = true;
                IsOnOnyx = false;
                IsOnPearl = true;
                IsOnOhMiBod = false;
                IsOnFeelApp = false;
                deviceName = "Pearl";
                ShowActionMessage("Interactive Device '" + deviceName + "' can now be used.");
            }
            else if (deviceInUse == 8)
            {
                // Enable OhMiBod menu button in Interactive Devices menu, disable other menu items (OhMiBodControl not available)
                IsOnShockSpot = false;
                IsOnKiiroo = false;
                IsOnOnyx = false;
                IsOnPearl = false;
                IsOnOhMiBod = true;
                IsOnFeelApp = false;
                deviceName = "OhMiBod";
                ShowActionMessage("Interactive Device '" + deviceName + "' can now be used.");
            }
            else if (deviceInUse == 16)
            {
                // Enable FeelApp menu button in Interactive Devices menu, disable other menu items
                IsOnShockSpot = false;
                IsOnKiiroo = false;
                IsOnOnyx = false;
                IsOnPearl = false;
                IsOnOhMiBod = false;
                IsOnFeelApp = true;
                deviceName = "FeelApp";

                // Device 16 is announced as an established connection, while the others are
                // announced as usable. The deviceName set above is then used only by the console
                // line at the end.
                ShowActionMessage("'" + "FeelApp" + "' connection has been established.");
            }
            else
            {
                // Disable all device control menu buttons
                IsOnShockSpot = false;
                IsOnKiiroo = false;
                IsOnOnyx = false;
                IsOnPearl = false;
                IsOnOhMiBod = false;
                IsOnFeelApp = false;
                // Reaching this branch writes nothing to the chat window. Only the console logs
                // the state.
                deviceName = "No device active!";
            }
            Console.WriteLine("The current device in use: " + deviceInUse + " - " + deviceName);
        }

        public void EnableFeelAppClick()
        {
            // Checks feelMeUserPathToCheck before toggling. That path is filled in by
            // ConnectFeelAppClick after FeelApp.Init, so enabling fails until a connect has
            // succeeded.
            bool feelIsOk = FeelApp.CheckUserStatus(feelMeUserPathToCheck);
            if (feelIsOk == false)
            {
                StandardDialogs.ShowError("Your Feel App doesn't seem to be active. Please activate ValroTor in your Feel App or, if you have not previously connected to ValroTor with Feel App, choose the \"Connect Feel App\" menu option.", "Feel App");
                return;
            }
            // Stopping the timer first means the Start call in ToggleInteractiveDevice begins a
            // fresh 15-second interval. If device 16 was already on, the toggle switches it off
            // and the timer stays stopped.
            feelAppTimer.Enabled = false;
            ToggleInteractiveDevice(16);
        }

        public void ConnectFeelAppClick()
        {
            bool feelIsOk = FeelApp.CheckUserStatus(feelMeUserPathToCheck);
            if (feelIsOk == false)
            {
                // Init receives this App instance. The path it produces is stored for every later
                // CheckUserStatus call, including the one made by EnableFeelAppClick.
                feelIsOk = FeelApp.Init(this);
                feelMeUserPathToCheck = FeelApp.UserPathToCheck;

                // The enable prompt appears after a new connection only when Init succeeded and
                // the feature is not already active. A failed Init shows nothing here.
                if (FeelAppActive == false)
                {
                    if (feelIsOk == true)
                    {

                        MessageBoxResult messageBoxResult = MessageBox.Show("Do you want to Enable Feel App?", "", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (messageBoxResult == MessageBoxResult.Yes)
                        {
                            EnableFeelAppClick();
                        }
                    }
                }
            }
            else
            {
                // The status check passed, so no new Init is done. The performer is either offered
                // enabling or told the connection already exists.
                if (FeelAppActive == false)
                {
                    MessageBoxResult messageBoxResult = MessageBox.Show("Do you want to Enable Feel App?", "", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (messageBoxResult == MessageBoxResult.Yes)
                    {
                        EnableFeelAppClick();
                    }
                }
                else
                {
                    StandardDialogs.ShowInfo("You are already connected to Feel App, you don't need to do it again.", "Feel App");
                }
            }
        }

        // Delegate for refreshing the topic on the UI thread
        delegate void RefreshDisplayedTopicDelegate(string topic);

        // This method will refresh the currently displayed topic in the UI
        public void RefreshDisplayedTopic(string topic)
        {
            // Same dispatcher pattern as ToggleInteractiveDevice. A worker-thread caller blocks
            // until the label has been updated on the UI thread.
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.Invoke(new RefreshDisplayedTopicDelegate(RefreshDisplayedTopic), new object[] { topic });
                return;
            }

            // An empty topic clears the label and greys it. Any other text is shown in black
            // exactly as given.
            if (topic == "")
            {
                mainWindow.roomTopicLabel.Text = "";
                mainWindow.roomTopicLabel.Foreground = Brushes.DarkGray;
            }
            else
            {
                mainWindow.roomTopicLabel.Text = topic;
                mainWindow.roomTopicLabel.Foreground = Brushes.Black;
            }
        }

        // This method sets the topic of the currently connect chat server to the one provided as an argument, 
        // or the default description if no parameter was provided.
        public bool SetTopic(string topic)
        {
            // Stays false when not on chat, so callers get false even though the label is still
            // refreshed below.
            bool retval = false;

            if (IsOnChat == true)
            {
                // Every topic change while online resets both group show flags, whether or not the
                // send succeeds.
                groupReachedGoal = false;
                groupShowStarted = false;

                // An empty argument sends an empty topic. For a non-empty argument, the text sent
                // is the label's current text, read before RefreshDisplayedTopic below overwrites
                // the label with the argument.
                if (topic == "")
                {
                    topic = "";
                    pendingTopic = topic;
                }
                else
                {
                    pendingTopic = mainWindow.roomTopicLabel.Text;
                }

                TopicTextTypeRequestPayload tttrp = new TopicTextTypeRequestPayload
                {
                    TopicText = pendingTopic
                };

                // Request code 3050 carries the topic payload. The sequence number returned by
                // CreateRequest is not kept, so no reply is awaited.
                JsonChat.CreateRequest(3050, tttrp, out byte[] jsonBytes);
                retval = SendCommandToCS(jsonBytes);
                string errMsg;
                if (!retval)
                {
                    errMsg = "Failed to set room topic.";
                    // The error dialog and log entry are suppressed while LogOff is set. The
                    // method still returns false in that case.
                    if (!LogOff)
                    {
                        StandardDialogs.ShowError(errMsg, "Error setting topic");
                        ErrorManager.LogError(ErrorManager.Level.ERROR, errMsg);
                    }
                }
                else
                {
                    this.topic = topic;
                }
            }

            // Runs whether or not the performer is online or the send worked, so the label always
            // ends up showing the argument.
            RefreshDisplayedTopic(topic);

            return retval;
        }
        #endregion
        #region UTILITY


        // Shows an action message to the user
        private void ShowActionMessage(string message)
        {
            mainWindow.WriteSystemMessage(message);
        }


        // Starts our different timers
        private void StartTimers()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread. Handlers that touch the
            // UI must go through the Dispatcher, as the methods in this class do.
            oneSecondTimer = new Timer
            {
                Interval = 1000
            };
            oneSecondTimer.Elapsed += OnOneSecondTimerTick;
            oneSecondTimer.Start();

            expireTimer = new Timer
            {
                Interval = 1000
            };
            expireTimer.Elapsed += OnTimerProposalsTick;
            expireTimer.Start();


            // Created but not started here. ToggleInteractiveDevice starts it when device 16 is
            // switched on, and EnableFeelAppClick stops it before each toggle.
            feelAppTimer = new Timer
            {
                Interval = (15000)
            };
            feelAppTimer.Elapsed += OnFeelAppTimerTick;


            // Also created without being started. It fires every 15 seconds once something else
            // enables it.
            stopScrollTimer = new Timer
            {
                Interval = (15000)
            };
            stopScrollTimer.Elapsed += OnStopScrollTimerTick;


            // Started at once with a 300000 ms (5-minute) interval.
            fakeChatTimer = new Timer
            {
                Interval = (300000)
            };
            fakeChatTimer.Elapsed += OnFakeChatTimerTick;
            fakeChatTimer.Start();
        }


        private void LoadModelNotes()
        {
            // Fills custWithNotes through the out parameter. A failure is reported to the server
            // with code 625 and the URL-encoded message, then shown to the performer.
            bool res = WebServices.GetModelNotes(performer.Id, performer.WebserviceKey, out custWithNotes, out string errMsg);
            if (!res)
            {
                ServerErrorReporter.ReportError(
                625, "model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode(errMsg));
                StandardDialogs.ShowError("Failed to retrieve list of customer notes.\nError message: " + errMsg, "Customer notes error");
            }
            // Assigned even after a failure, so CustNoteList holds whatever the out parameter
            // produced in that case.
            performer.CustNoteList = custWithNotes;
        }

        public bool FindCustomerWithNote(string username)
        {
            // Locks on the list object itself. Any code that changes the list must lock the same
            // object for this scan to see a consistent list.
            lock (performer.CustNoteList)
            {
                foreach (string item in performer.CustNoteList)
                {
                    // Only the stored name is lowercased, so the username argument must already be
                    // lowercase. Example: stored "Bob" matches "bob", but an argument of "Bob"
                    // never matches.
                    if (item.ToLower() == username)
                        return true;
                }
            }

            return false;
        }

        private void LoadQuickMessages()
        {
            // The current list is passed by ref so the service can update it in place. The result
            // is written back even when all attempts fail.
            var quickMessages = performer.QuickMessages;

            // Up to three calls in a row with no delay. Only the third failure is reported (code
            // 614) and shown to the performer.
            bool res = WebServices.LoadQuickMessages(performer.Id, performer.WebserviceKey, ref quickMessages, out string errMsg);
            if (!res)
            {
                res = WebServices.LoadQuickMessages(performer.Id, performer.WebserviceKey, ref quickMessages, out errMsg);
                if (!res)
                {
                    res = WebServices.LoadQuickMessages(performer.Id, performer.WebserviceKey, ref quickMessages, out errMsg);
                    if (!res)
                    {
                        ServerErrorReporter.ReportError(
                        614, "model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode(errMsg));
                        StandardDialogs.ShowError("Failed to retrieve saved quick messages.\nError message: " + errMsg, "Quick Message error");
                    }
                }
            }
            performer.QuickMessages = quickMessages;
        }

        public bool LoadChatManagers(out ChatManager cm)
        {
            // The result of GetChatManagers is overwritten at once. Success is judged only by
            // whether FindActiveChatManager yielded a manager.
            bool found = ChatManager.GetChatManagers(0, out chatManagers);
            found = ChatManager.FindActiveChatManager(chatManagers, out cm);
            if (found)
                chatManagersUpdated = DateTime.Now;
            // The refresh timestamp used by LoadChatManagersIfOld moves only when an active
            // manager was found.
            return cm != null;
        }

        // This method handles the actual login process:
        // 1. Calls ChatManager to retrieve lists of our chat managers and returns the first one to which we can login.
        // If no chat managers are found, or no one could be logged into, we show an error message.
        // 2. Uses the returned ChatManager object to start a ChatServer on.
        // 3. Connects to the started ChatServer and sends the command to go online with it.
        public bool StartChat()
        {
            Console.WriteLine("Step 1 - Start proper Broadcast from the following 3 options: FFMPEG {0}, FMLE {1}, External{2}", UseFFMPEG, UseFMLE, UseExternal);
            // res is also the return value, so every early exit below reports whether the
            // broadcaster start or the later chat-server steps succeeded.
            bool res = false;
            bool serverStarted = false;
            string errMsg = "";
            int cookie = 0;

            // First start broadcasting, unless we're already broadcasting (i.e. we're already online and just going to a new chat server)
            if (IsOnChat == false)
            {
                // Only one start path runs, in priority order UseFMLE, then UseExternal, then
                // UseFFMPEG. The FFMPEG path is not started here; it is started after the rules
                // dialog if nothing is broadcasting by then.
                if (UseFMLE == true)
                {
                    //FMLE
                    Console.WriteLine("START FMLE ------ AND POP UP FMLE IS NOT ALREADY BROADCASTING \n");
                    InitializeBroadcaster();
                    res = broadcaster.StartBroadcastFMLE();

                    if (res == false)
                    {
                        return false;
                    }
                }
                else if (UseExternal == true)
                {
                    //EXTERNAL
                    Console.WriteLine("START EXTERNAL ------ AND POP UP EXTERNAL FORM IF NOT BROADCASTING \n");
                    InitializeBroadcaster();
                    res = broadcaster.StartBroadcastExternal();

                    if (res == false)
                    {
                        return false;
                    }
                }
                else if (UseFFMPEG == true)
                {
                    //INTERNAL
                    Console.WriteLine("START INTERNAL ------ AND SHOW MY VIDEO CAPTURE \n");
                }
            }

            // When IsOnChat is already true, this block and the one above are skipped and the
            // initial false is returned.
            if (IsOnChat == false)
            {
                // first lets load the rules
                if (!WebServices.GetWebBroadcastRules(performer.Id, out rulesList))
                {
                    StandardDialogs.ShowError("Couldn't retrieve performer broadcast rules.", "Error");
                }
                else
                {
                    // Declining the rules returns false. The broadcaster started above for the
                    // FMLE or external mode is not stopped here.
                    RulesForm rulesForm = new RulesForm(performer.Id, rulesList);
                    DialogResult = rulesForm.ShowDialog();
                    if (DialogResult != null && DialogResult.Value == true)
                    {
                        ShowActionMessage("Sending request to login to chat server.");
                        // Show "Start Chat" form
                        MessageForm msgForm = new MessageForm("Start Chat", "Please wait while the request is being processed.");
                        msgForm.Show();
                        msgForm.Refresh();

                        // Wait for broadcaster to be connected with the server or fail
                        WaitHandleForSpeedTest.WaitOne(30000);

                        // Checked after the wait on WaitHandleForSpeedTest, which ends when the
                        // handle is signalled or after 30 seconds. Only the FFMPEG mode starts a
                        // broadcast here; the other modes pass through to the chat-server step.
                        if (broadcaster.Broadcasting == false)
                        {
                            Console.WriteLine("Broadcasting has been called from StartChat!");
                            // The manager list is refreshed here only when it is stale or short.
                            // The result of that load is not used; the list is loaded again
                            // unconditionally below.
                            if (LoadChatManagersIfOld())
                                LoadChatManagers(out ChatManager tMan);
                            if (useFFMPEG == true)
                            {
                                res = broadcaster.StartBroadcast();
                                if (res == false)
                                {
                                    // Something went wrong while starting broadcast, so show an error
                                    StandardDialogs.ShowError(broadcaster.ErrorMessage, "Error");
                                    ErrorManager.LogError(ErrorManager.Level.RELEASE,
                                        "model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode(broadcaster.ErrorMessage) + " &server=" + broadcaster.EgressServerHostname);
                                    ServerErrorReporter.ReportError(704,
                                        "model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode(broadcaster.ErrorMessage) + " &server=" + broadcaster.EgressServerHostname);
                                    msgForm.Close();
                                    return false;
                                }
                            }
                        }

                        // Reset to true once broadcasting is settled. From here res means
                        // chat-server success and is cleared on each failure path below.
                        res = true;
                        mainWindow.Refresh();


                        LoadChatManagers(out ChatManager tmpCm);
                        if (tmpCm != null)
                        {
                            
                            // 1280x720 stays in use if none of the mode flags is set. The FMLE
                            // mode uses 640x480, or 640x360 when autoChooseWidescreen is on.
                            int chatWidth = 1280;
                            int chatHeight = 720;
                            int fmleWidth = 640;
                            int fmleHeight = 480;
                            if (config.autoChooseWidescreen)
                            {
                                fmleHeight = 360;
                            }

                            if (useFMLE == true)
                            {
                                chatWidth = fmleWidth;
                                chatHeight = fmleHeight;
                            }
                            else if (useExternal == true)
                            {
                                chatWidth = externalCaptureWidth;
                                chatHeight = externalCaptureHeight;
                            }
                            else if (useFFMPEG == true)
                            {
                                chatWidth = broadcaster.broadcastWidth;
                                chatHeight = broadcaster.broadcastHeight;
                            }
                             
                            
                            // The first attempt uses the freshly loaded manager. The cookie from a
                            // successful start is passed to ConnectPA below, and the desc output
                            // is not used.
                            serverStarted = tmpCm.StartChatServer(performer, currentLoginTypeInfo.id, broadcaster.EgressServerHostname, broadcaster.IngestServerHostname, chatWidth, chatHeight, 5, broadcaster.LiveEventName, false, out cookie, out int desc);
                            Console.WriteLine("1 ------  Server Started Information: EgressPublicName {0}, IngestPublicName {1},Width {2}, Height {3}, LiveEventName {4}",
                                                                broadcaster.EgressServerHostname, broadcaster.IngestServerHostname, chatWidth, chatHeight, broadcaster.LiveEventName);


                            // try to start chat server on up to five servers
                            if (serverStarted == false)
                            {
                                // attempts counts only retries, so the first call plus up to five
                                // retries makes six start attempts at most.
                                int attempts = 0;
                                string errorMessage = "";

                                // Each pass logs and reports the failed manager, removes it from
                                // chatManagers, picks another active one and tries again. Example:
                                // if the second manager succeeds, attempts ends at 1 and serverStarted is
                                // true.
                                while (serverStarted == false && attempts < 5)
                                {
                                    try
                                    {
                                        attempts++;
                                        ErrorManager.LogError(ErrorManager.Level.ERROR, errHeader + "Failed to start a chat server on " + tmpCm.PublicName + " (attempt " + attempts + ").");
                                        errorMessage = tmpCm.ErrorMessage;

                                        ServerErrorReporter.ReportError(
                                        601,
                                        "model_id=" + performer.Id + "&server=" + tmpCm.PublicName + "&error_text=" + HttpUtility.UrlEncode(tmpCm.ErrorMessage));

                                        ErrorManager.LogError(ErrorManager.Level.RELEASE,
                                        "model_id=" + performer.Id + "&server=" + tmpCm.PublicName + "&error_text=" + HttpUtility.UrlEncode(tmpCm.ErrorMessage));

                                        ServerErrorReporter.ReportError(
                                        704,
                                        "model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode(broadcaster.ErrorMessage) + " &server=" + broadcaster.EgressServerHostname);

                                        // Single throws unless exactly one manager has that public
                                        // name. The empty catch below swallows the exception, and
                                        // the pass still counts because attempts was already
                                        // incremented.
                                        ChatManager cmRemove = chatManagers.Single(s => s.PublicName == tmpCm.PublicName);

                                        chatManagers.Remove(cmRemove);

                                        // When no manager remains, tmpCm becomes null. Later
                                        // passes then throw on tmpCm.PublicName, and the catch
                                        // swallows it until attempts reaches 5, so the null branch
                                        // below builds the message.
                                        res = ChatManager.FindActiveChatManager(chatManagers, out tmpCm);

                                        if (tmpCm != null)
                                        {
                                            serverStarted = tmpCm.StartChatServer(performer, currentLoginTypeInfo.id, broadcaster.EgressServerHostname, broadcaster.IngestServerHostname, chatWidth, chatHeight, 5, broadcaster.LiveEventName, false, out cookie, out int retVal);
                                            Console.WriteLine("1 ------  Server Started Information: EgressPublicName {0}, IngestPublicName {1},Width {2}, Height {3}, LiveEventName {4}",
                                                                broadcaster.EgressServerHostname, broadcaster.IngestServerHostname, chatWidth, chatHeight, broadcaster.LiveEventName);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Unable to connect to any chat servers (no chat servers available or all servers unable to start a chat server)
                                if (tmpCm == null)
                                {
                                    // errorMessage holds the last failed manager's error, captured
                                    // before that manager was removed.
                                    errMsg = "Failed to start a Chat Server, " + attempts + " attempts were made. No more servers available to login to.\nError message: " + errorMessage;
                                    res = false;
                                }
                                else if (serverStarted == false)
                                {
                                    errMsg = "Couldn't start a Chat Server even after " + attempts + " attempts.\nLast attempt was made to " + tmpCm.PublicName + ". Error message: " + tmpCm.ErrorMessage;
                                    res = false;
                                }
                            }


                            // Failing this far is a really bad sign
                            if (serverStarted == false)
                            {
                                // Covers both retry outcomes. errMsg was set by the retry branch
                                // whenever serverStarted is still false here.
                                msgForm.Close();
                                ErrorManager.LogError(ErrorManager.Level.ERROR, errHeader + errMsg);
                                StandardDialogs.ShowError(errMsg, "Error starting Chat Server");
                                res = false;
                            }
                            else
                            {

                                // Now connect to the newly started chat server
                                Console.WriteLine("Step 2 - Connect Chat Server with current Chat Manager: " + tmpCm.PublicName);
                                // The chat server object is created with the manager's host and
                                // the start cookie. The callback is subscribed before connecting
                                // so that messages arriving during ConnectPA are handled.
                                cs = new ChatServer(tmpCm.HostIP, cookie, tmpCm.PublicName, performer.Name, performer.Id);
                                cs.Subscribe("MainFormCallbackCS", CallbackChatServer);
                                // The cookie is sent again on connect. A failure leaves cs set but
                                // unconnected and returns false.
                                if (cs.ConnectPA(cookie) == false)
                                {
                                    msgForm.Close();
                                    errMsg = "Couldn't connect to Chat Server, error message: " + cs.ErrorMessage;
                                    ErrorManager.LogError(ErrorManager.Level.ERROR, errHeader + errMsg);
                                    StandardDialogs.ShowError(errMsg, "Error connecting to Chat Server");
                                    res = false;
                                }
                                else
                                {
                                    Console.WriteLine("Step 3 - Chat Server and Chat Manager {0} successfully connected: ", tmpCm.PublicName);
                                    msgForm.Close();
                                    // Login time is recorded only after a successful connect.
                                    timeLoggedIn = DateTime.Now;
                                    res = true;
                                }
                            }
                            msgForm.Close();
                        }
                        else
                        {
                            // Reached when no active chat manager was found at all. This path
                            // closes the wait form, reports code 624, shows an error and returns
                            // false.
                            msgForm.Close();
                            ServerErrorReporter.ReportError(
                            624, "model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode("No Chat Manager's available to use for logging in to chat."));
                            StandardDialogs.ShowError("There are currently no Chat Managers available to log into!", "Error");
                            res = false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }


            }
                  
            // Reflects the last step reached: false from any chat-server failure, true after a
            // connect.
            return res;
        }

        public bool LoadChatManagersIfOld()
        {
            bool retVal = false;

            // Returns true when the list is older than 120 seconds or holds fewer than 3 managers.
            // Example: 90 s old with 5 managers → false; 90 s old with 2 managers → true.
            if ((DateTime.Now - chatManagersUpdated).TotalSeconds > 120 || chatManagers.Count < 3)
            {
                retVal = true;
            }
            return retVal;
        }


        // Stops everything involved in chatting (broadcasting + a chatServer if it exists), or
        // just removes all broadcasting if no chat server is currently connected.
        public bool StopChat()
        {

            //disengage kiiroo toys if engaged when the tcpip connection is shut down
            Kiiroo.Stop();
            
            // Kiiroo.Stop runs even when no chat server exists, so an engaged device is released
            // in both cases.
            bool retVal = false;

            // Stop chat server
            if (cs != null)
            {
                // An open paid show is ended and a fake show is toggled off before logging out.
                // Both use SendCommandToCS, so they must run while cs is still set.
                if (IsOnShow)
                    PerformerEndShow();
                if (IsOnFake)
                    ToggleFakeShow();

                ShowActionMessage("Sending request to logout from chat server.");

                mainWindow.Refresh();
                // Request code 3007 has no payload. Its sequence number is kept so the wait below
                // can be tied to this request.
                int seq = JsonChat.CreateRequest(3007, null, out byte[] jsonBytes);

                PendingRequest pend = new PendingRequest
                {
                    Sequence = seq,
                    EventHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset)
                };

                // The entry is added under its sequence number before the request is sent. Its
                // AutoReset handle is what the wait below blocks on.
                lock (pendingRequests)
                {
                    pendingRequests.Add(pend);
                }


                // Queue chat server termination
                SendCommandToCS(jsonBytes);

                // Wait for logout, or timeout after 2 seconds
                pend.EventHandle.WaitOne(2000);


                // Terminate runs after the reply or after the 2-second timeout, whichever comes
                // first. A missing reply cannot block logout.
                cs.Terminate(false);

                // Perform remaining operations
                ExitChat();

                // Cleared only after ExitChat, so that method still sees the chat server. Later
                // calls then take the log-only branch.
                cs = null;
                onBreak = false;

                retVal = true;
            }
            else
            {
                // Returns false in this case. Only the earlier Kiiroo.Stop call had any effect.
                ErrorManager.LogError(ErrorManager.Level.RELEASE, errHeader + "Tried to stop a Chat Server that doesn't exist (cs = null).");
            }

            return retVal;
        }




        // Allow 3rd party video on our site for members
        public void AllowVideoOnSite()
        {

            // Off the UI thread, the checkbox is read through a dispatcher call. Execution then
            // continues to the console line below, so that line runs on both threads in that case.
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.Invoke(new AllowVideoExternalDelegate(AllowVideoOnSite));
            }
            else
            {
                allowingVideoExternal = mainWindow.AllowingVideoExternal.IsChecked;
            }

            Console.WriteLine("Got a ALLOWEXTERNALVIDEO request! It is checked: " + AllowingVideoExternal);
        }

        // Ends a flirt show, if we are in one
        public void PerformerEndShow()
        {
            // The stop request (3004) is sent only during a show. Otherwise only a release-level
            // log entry is written.
            if (IsOnShow)
            {
                JsonChat.CreateRequest(3004, null, out byte[] jsonBytes);

                SendCommandToCS(jsonBytes);

                Console.WriteLine("GOT A PERFORMER_SHOW_STOP REQUEST!");
            }
            else
            {
                ErrorManager.LogError(ErrorManager.Level.RELEASE, errHeader + "Performer trying to end paid show when not in a show.");
            }
        }

        // Accepts a group chat request
        public void TakeMoneyAndRun()
        {
            // Request 3046 is sent with no payload and with no check of IsOnChat or group state.
            // The result of SendCommandToCS is ignored.
            JsonChat.CreateRequest(3046, null, out byte[] jsonBytes);

            SendCommandToCS(jsonBytes);

            Console.WriteLine("GOT A PERFORMER_ACCEPT_GROUP_CHAT REQUEST!");
        }

        // Shows the monitor alert dialog and sends a monitor alert if accepted
        public void MonitorAlert()
        {
            bool ok = false;
            // An alert is refused during a show before any dialog opens, and refused again when
            // not on chat.
            if (IsOnShow == true)
            {
                StandardDialogs.ShowError("You can not send an alert while in a show.\nPlease end the show and send the alert if you need immediate assistance.", "Not allowed");
                return;
            }

            if (IsOnChat == true)
            {
                AlertForm alertForm = new AlertForm();
                DialogResult = alertForm.ShowDialog();
                if (DialogResult != null && DialogResult.Value == true)
                {
                    // Only send alert if there's text, just to make sure..
                    if (alertForm.TextMessage != "")
                    {
                        // Empty text sends nothing, even after OK. The confirmation line is
                        // written only when SendCommandToCS reports success.
                        AlertMonitorRequestPayload amr = new AlertMonitorRequestPayload
                        {
                            AlertText = alertForm.TextMessage
                        };

                        JsonChat.CreateRequest(3005, amr, out byte[] jsonBytes);

                        ok = SendCommandToCS(jsonBytes);
                        if (ok == true)
                        {
                            mainWindow.WriteChat("Monitor Alert sent.", false);
                        }
                    }
                }
            }
            else
            {
                StandardDialogs.ShowError("You must be logged in to the chat server to alert a monitor!", "Not online");
            }
        }


        public void BootUser(SysCustomer clickedUser, int penalty)
        {
            string penaltyType = "";
            string penaltyInfo = "";

            // The penalty value doubles as the request code: 3033 ban, 3032 eject, 3034 silence.
            // Any other value is set to 0, and the guard below then skips the dialog.
            switch (penalty)
            {
                case MessageTypes.AdminBoot.RESTRICT:
                    penaltyType = "ban";
                    penaltyInfo = "BAN will block the user from your room.\nIf the user returns, please use an ALERT for further assistance.";
                    break;
                case MessageTypes.AdminBoot.WARN:
                    penaltyType = "eject";
                    penaltyInfo = "EJECT will remove the user from your room.\nThey can return after they login again.";
                    break;
                case MessageTypes.AdminSilence.WARN:
                    penaltyType = "silence";
                    penaltyInfo = "SILENCE makes the customer's chat invisible to everyone besides the silenced customer,  i.e. they can continue chatting but no one will see what s/he types.\nThe silence is in effect for 5 minutes.";
                    break;
                default:
                    penalty = 0;
                    break;
            }

            if (clickedUser != null && clickedUser != null && penalty > 0)
            {
                // The penalty word is uppercased for the title and prompt, while the lower-case
                // form is used in the system message and log.
                string dialogTitle = penaltyType.ToUpper() + " " + clickedUser.Username;
                string dialogText = "Please enter a short message describing why you want to " + penaltyType.ToUpper() + " the customer.";
                BootCustomerForm bootCustomerForm = new BootCustomerForm(dialogTitle, dialogText, penaltyInfo);
                DialogResult = bootCustomerForm.ShowDialog();

                if (DialogResult != null && DialogResult.Value == true)
                {
                    string penaltyDescription = bootCustomerForm.penaltyDescription.Text;
                    // The customer is identified to the server by token, sent as a string together
                    // with the performer's reason from the form.
                    string penaltyToken = clickedUser.Token.ToString();
                    PenaltyRequestPayload pr = new PenaltyRequestPayload
                    {
                        PenaltyToken = penaltyToken,
                        PenaltyText = penaltyDescription
                    };

                    // The server's reply is not awaited. The system message only says the request
                    // was sent.
                    JsonChat.CreateRequest(penalty, pr, out byte[] jsonBytes);

                    SendCommandToCS(jsonBytes);

                    string message = "Sending request to " + penaltyType + " customer " + clickedUser.Username + ".";
                    mainWindow.WriteSystemMessage(message);
                    ErrorManager.LogMessage(ErrorManager.Level.SEQUENCE, logHeader + message + " (token " + clickedUser.Token + ")");
                    Console.WriteLine("ACCEPT BUTTON CLICKED FROM " + penaltyType + " PENALTY FORM!");
                }
            }
        }

        // Sends a request to ignore a customer
        public void IgnoreUser(SysCustomer clickedUser)
        {
            // clickedUser is dereferenced without a check, so callers must pass a selected
            // customer. Request 3031 carries only the token and no text.
            string penaltyToken = clickedUser.Token.ToString();
            PenaltyRequestPayload pr = new PenaltyRequestPayload()
            {
                PenaltyToken = penaltyToken
            };

            JsonChat.CreateRequest(3031, pr, out byte[] jsonBytes);
            SendCommandToCS(jsonBytes);

            Console.WriteLine("GOT A PERFORMER_CUSTOMER_IGNORE REQUEST!");

            string message = "Sending request to ignore " + clickedUser.Username + ".";
            mainWindow.WriteSystemMessage(message);
            ErrorManager.LogMessage(ErrorManager.Level.SEQUENCE, message + "(token " + clickedUser.Token + ")");
        }


        // Forces the performer to log out of the system
        public void ForceLogout(object message)
        {
            // The parameter is typed object and cast to string in both uses. A non-string argument
            // throws at the first cast.
            ErrorManager.LogError(ErrorManager.Level.ERROR, logHeader + "Entering ForceLogout().");

            // Logout runs before the dialog, so the performer is already logged out when the
            // monitor's message appears. Login is then started through the dispatcher after the
            // dialog closes.
            Logout();
            StandardDialogs.ShowInfo((string)message, "Logged out by a Monitor");
            mainWindow.WriteSystemMessage((string)message);

            // Run login! 
            Dispatcher.Invoke(new LoginDelegate(Login));

            ErrorManager.LogError(ErrorManager.Level.ERROR, logHeader + "Exiting ForceLogout()");
        }

        // Switch view to group tab
        public void ViewGroupTab()
        {
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.Invoke(new GroupDelegate(ViewGroupTab));
                return;
            }

            // Entering group mode selects the group tab and resets the topic to
            // defaultDescription. SetTopic also clears the group goal and show flags.
            if (IsOnGroup == true)
            {
                NotifyChange("GroupTabVisible");
                mainWindow.TabViewer.SelectedItem = mainWindow.GroupTab;
                RefreshDisplayedTopic(defaultDescription);
                SetTopic(defaultDescription);
            }
            else
            {
                // Make sure we're not in the middle up a group show
                onGroupShow = false;

                // Leaving group mode clears the group show flag and resets the accept button's
                // label and enabled state. Each field change is followed by a notification so that
                // bound controls update.
                acceptGroupChatStarting = false;
                NotifyChange("AcceptGroupChatButtonLabel");

                acceptGroupChatButtonEnabled = true;
                NotifyChange("AcceptGroupChatButtonEnabled");

                NotifyChange("GroupTabVisible");
                mainWindow.TabViewer.SelectedItem = mainWindow.StatsTab;
            }
        }

        // Switch view to party tab
        public void ViewPartyTab()
        {
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.Invoke(new PartyDelegate(ViewPartyTab));
                return;
            }

            if (IsOnParty == true)
            {
                NotifyChange("PartyTabVisible");
                mainWindow.TabViewer.SelectedItem = mainWindow.PartyTab;

                // Records the party's start time and the tip and credit totals at that moment.
                // These values are overwritten each time the party tab is entered.
                timeStartedParty = DateTime.Now;
                numberOfTipsAtPartyStart = numberOfTips;
                numberOfCreditsAtPartyStart = totalCredits;
            }
            else
            {
                NotifyChange("PartyTabVisible");
                mainWindow.TabViewer.SelectedItem = mainWindow.StatsTab;
            }
        }

        public int GetPledgeSoundIndex()
        {
            int retVal = pledgeSoundIndex;

            // Alternates between 0 and 1 on each call and returns the value from before the flip.
            // Example: starting at 0, calls return 0, 1, 0. Any other starting value is returned
            // once and then becomes 1.
            pledgeSoundIndex = (pledgeSoundIndex == 1 ? 0 : 1);

            return retVal;
        }

        public int GetGiftSoundIndex()
        {
            int retVal = giftSoundIndex;

            // Uses the same alternation as GetPledgeSoundIndex with its own counter, so the two
            // sequences advance independently.
            giftSoundIndex = (giftSoundIndex == 1 ? 0 : 1);

            return retVal;
        }
        #endregion
    }
}
