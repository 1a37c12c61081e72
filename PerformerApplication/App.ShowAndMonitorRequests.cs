/*
 * Handlers in this part of App turn JSON messages from the chat server into UI changes and
 * outgoing messages. Each handler parses its typed request with JsonChat.ParseMessage and then
 * acts on mainWindow's user lists, the broadcaster settings or the offer forms. When the server
 * expects a reply, the handler builds it with JsonChat.CreateResponse, echoing the request's
 * Command and Sequence, and sends it with SendCommandToCS. Handlers that change WPF collections or
 * create windows check Dispatcher.CheckAccess and call themselves again on the UI thread. The
 * performer's own negotiation actions go the other way, building new requests with
 * JsonChat.CreateRequest.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Common.Chat;
using Common.Chat.Messages;
using Common.Util;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {

        /// <summary>
        /// Empties the group user list. It can be called from any thread; the clear itself always
        /// runs on the UI dispatcher thread.
        /// </summary>
        private void HandlePerformerEndGroup()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Dispatcher.Invoke is synchronous, so the clear has finished before this call
                // returns; the return stops the clear from running a second time on the calling
                // thread.
                Dispatcher.Invoke(new ClearGroupListDelegate(HandlePerformerEndGroup));
                return;
            }

            // The lock serializes the clear with any other code that locks the same collection
            // object.
            lock (this.mainWindow.userListGroup)
            {
                this.mainWindow.userListGroup.Clear();
                ErrorManager.LogMessage(5, "HandlePerformerEndGroup - remove all users from group userlist");
            }
            

            ErrorManager.LogMessage(5, "GOT A GROUP_USER_LIST_CLEARED request complete!"); // remove all users from userlist
        }

        /// <summary>
        /// Adds a newly joined show customer to the show list, acknowledges the server, and then
        /// checks whether the performer has a note on that customer.
        /// </summary>
        private void HandleCustomerAddShow(String json)
        {
            bool hasNote = false;
            CustomerAddShowRequest newRequest = JsonChat.ParseMessage<CustomerAddShowRequest>(json);
            ErrorManager.LogMessage(5, "HandleCustomerAddShow - " + json.ToString());

            // add customer
            this.mainWindow.AddShowCustomer(SysCustomer.CreateCustomer(newRequest.Data, hasNote, this.AllowRewards, this.AllowReferred, false));

            ErrorManager.LogMessage(5, string.Format("HandleCustomerAddShow - Customer {0} was added to show userlist", newRequest.Data.Username));

            CustomerAddShowResponsePayload responseData = new CustomerAddShowResponsePayload
            {
                Token = newRequest.Data.Token,
                NickName = newRequest.Data.NickName
            };
            // The reply echoes the request's Command and Sequence and carries back the customer's
            // Token and NickName.
            byte[] response = JsonChat.CreateResponse(newRequest.Command, newRequest.Sequence, responseData); 
            // The acknowledgement is sent before the note lookup, so a slow lookup doesn't delay
            // the reply to the server.
            SendCommandToCS(response);

            // Customers whose CustomerType is the string "8" skip the note lookup and stay
            // displayed without a note.
            if (newRequest.Data.CustomerType != "8")
            {
                // look for notes
                hasNote = FindCustomerWithNote(newRequest.Data.Username.ToLower());
                if (hasNote)
                {
                    this.mainWindow.UpdateCustomerInListView(newRequest.Data.Token.ToString());
                    ErrorManager.LogMessage(5, string.Format("HandleCustomerAddShow - Customer {0} has a note {1}.", newRequest.Data.Username, hasNote.ToString()));
                }
                
            }
                      
            ErrorManager.LogMessage(5, "CUSTOMER_ADD_SHOW request complete!");
        }

        /// <summary>
        /// Removes a customer from the show list by token. If an entry for the customer's id exists
        /// in custVideoTable, the customer's webcam is stopped first and the performer is told that
        /// cam to cam ended.
        /// </summary>
        private void HandleCustomerRemoveShow(String json)
        {
            CustomerRemoveShowRequest newRequest = JsonChat.ParseMessage<CustomerRemoveShowRequest>(json);

            // Convert.ToInt32 throws FormatException when Id or Token isn't numeric, and then
            // nothing is removed.
            int customerId = Convert.ToInt32(newRequest.Data.Id);
            int customerToken = Convert.ToInt32(newRequest.Data.Token);

            if (custVideoTable[customerId] != null) // if using cam2cam stop doing it
            {
                ErrorManager.LogMessage(5, "HandleCustomerRemoveShow - remove user from cam2cam and userlist");
                StopCustomerVideo(customerId);

                System.Console.WriteLine("Received request to remove customer " + newRequest.Data.Id + " Cam2Cam since show is still on.");
                mainWindow.WriteSystemAdminMessage("The customer " + newRequest.Data.Username + " has stopped using cam to cam.");
                mainWindow.RemoveShowCustomer(customerToken);
            }
            else
            {
                ErrorManager.LogMessage(5, string.Format("HandleCustomerRemoveShow - remove user {0} from show userlist", newRequest.Data.Username));
                mainWindow.RemoveShowCustomer(customerToken);
            }
            
            ErrorManager.LogMessage(5, "GOT A CUSTOMER_REMOVE_SHOW REQUEST!");
        }

        /// <summary>
        /// Updates one customer's remaining show time in the list, found by token.
        /// </summary>
        private void HandleCustomerShowTimeLeft(String json)
        {
            // hasNote is always true here and is passed through to SetCustomerTimeleft unchanged.
            bool hasNote = true;
            CustomerShowTimeLeftRequest newRequest = JsonChat.ParseMessage<CustomerShowTimeLeftRequest>(json);

            // int.Parse throws on a missing or non-numeric TimeLeft or Token, so a malformed
            // message updates nothing. For example, TimeLeft "120" and Token "42" set 120 on the
            // customer with token 42.
            ErrorManager.LogMessage(5, "Received CUSTOMER_SHOW_TIMELEFT: " + int.Parse(newRequest.Data.TimeLeft));
            mainWindow.SetCustomerTimeleft(int.Parse(newRequest.Data.Token), int.Parse(newRequest.Data.TimeLeft), hasNote);
            ErrorManager.LogMessage(5, string.Format("HandleCustomerShowTimeLeft - Customer {0} was added to show userlist", newRequest.Data.Token));

            ErrorManager.LogMessage(5, "CUSTOMER_SHOW_TIMELEFT request completed");

        }

        /// <summary>
        /// Clears the show list first and then the group list. Each clear is under its own lock, so
        /// the two lists are never locked at the same time.
        /// </summary>
        private void HandlePerformerShowStop() // when a paid show ends all custs are cleared from the show and group userlists
        {
            if (!Dispatcher.CheckAccess())
            {
                // Runs the whole method again on the UI thread and waits for it to finish; the
                // return stops the clears from running on the calling thread as well.
                Dispatcher.Invoke(new HandlePerformerShowStopDelegate(HandlePerformerShowStop));
                return;
            }

            lock (this.mainWindow.userListShow)
            {
                this.mainWindow.userListShow.Clear(); // remove all users from SHOW userlist

                ErrorManager.LogMessage(5, "HandlePerformerShowStop - GOT A SHOW_USER_LIST_CLEARED userListShow.Clear() called !");
            }
            
            lock (this.mainWindow.userListGroup)
            {
                this.mainWindow.userListGroup.Clear();
                ErrorManager.LogMessage(5, "HandlePerformerShowStop - GOT A SHOW_USER_LIST_CLEARED userListGroup.Clear() called !");
            }
            
            ErrorManager.LogMessage(5, "GOT A SHOW_USER_LIST_CLEARED RESPONSE becuase a paid show ended (group of show)!"); // remove all users from userlist
          
        }

        /// <summary>
        /// Builds the logout message from the server's reason and passes it to ForceLogout on a new
        /// named thread, so the message loop doesn't block while the logout runs.
        /// </summary>
        private void HandleSystemShutdownRoomRequest(String json)
        {
            SystemShutdownRequest newRequest = JsonChat.ParseMessage<SystemShutdownRequest>(json);

            // A null ShutdownReason becomes an empty string when concatenated, so the message
            // still shows with an empty reason.
            String shutdownMessage = "You were automatically logged out of the chat system. \n\n\nReason given: " + newRequest.Data.ShutdownReason;
            ErrorManager.LogMessage(2, logHeader + "Received SYSTEM_SHUTDOWN_ROOM");
            Thread forceLogoutThread = new Thread(ForceLogout);
            forceLogoutThread.Name = "Force Logout SYSTEM_SHUTDOWN_ROOM"; // for debugging
            // Start(object) hands the message string to ForceLogout as its thread parameter.
            forceLogoutThread.Start(shutdownMessage);
            Console.WriteLine("GOT A SYSTEM_SHUTDOWN_ROOM REQUEST!");
        }
        /// <summary>
        /// Same flow as the system shutdown above, with wording that names a Monitor as the cause.
        /// </summary>
        private void HandleMonitorShutdownRoomRequest(String json)
        {
            SystemShutdownRequest newRequest = JsonChat.ParseMessage<SystemShutdownRequest>(json);

            String shutdownMessage = "You were logged out of the chat system by a Monitor.\nThis is usually because of misconduct.\n\nReason given: " + newRequest.Data.ShutdownReason;
            ErrorManager.LogMessage(2, logHeader + "Received MONITOR_SHUTDOWN_ROOM");
            Thread forceLogoutThread = new Thread(ForceLogout);
            forceLogoutThread.Name = "Force Logout MONITOR_SHUTDOWN_ROOM"; // for debugging
            forceLogoutThread.Start(shutdownMessage);
            Console.WriteLine("GOT A MONITOR_SHUTDOWN_ROOM REQUEST!");
        }

        /// <summary>
        /// Sends the performer's offer settings to the server. Each flag is sent as the lower-case
        /// string "true" or "false", not as a JSON boolean.
        /// </summary>
        public void HandleNegotiationStatus(bool active, bool verbose)
        {
            NegotiationStatusRequestPayload negotiationPayload = new NegotiationStatusRequestPayload
            {
                OfferAllow = active ? "true" : "false",
                OfferVerbose = verbose ? "true" : "false"
            };
            byte[] outMessage;
            JsonChat.CreateRequest(3200, negotiationPayload, out outMessage);
            SendCommandToCS(outMessage);
            Console.WriteLine("GOT A PERFORMER_NEGOTIATION_STATUS REQUEST!");
        }

        /// <summary>
        /// Shows a customer's price offer as a ShowOfferForm and adds it to the open proposals.
        /// </summary>
        private void HandleCustomerNegotiationOffer(String json)
        {
            CustomerNegotiationOfferRequest request = JsonChat.ParseMessage<CustomerNegotiationOfferRequest>(json);
            // The numeric fields are converted before the thread check, so a non-numeric field
            // throws on the calling thread and no form is created.
            int offerId = Convert.ToInt32(request.Data.OfferId);
            int offerCPM = Convert.ToInt32(request.Data.OfferCPM);
            int offerTime = Convert.ToInt32(request.Data.OfferMinDuration);
            int offerExpires = Convert.ToInt32(request.Data.OfferExpiresIn);
            string offerNick = request.Data.OfferNickname;

            if (!Dispatcher.CheckAccess())
            {
                // Runs the method again on the UI thread with the same JSON, which parses the
                // message a second time; the form has to be built on the thread that owns the
                // dispatcher.
                Dispatcher.Invoke(new ShowOfferDelegate(HandleCustomerNegotiationOffer), json);
            }
            else
            {
                ShowOfferForm form = new ShowOfferForm(this, offerId, offerNick, offerCPM, offerTime, offerExpires);
                AddProposal(form);
            }
            Console.WriteLine("GOT A CUSTOMER_NEGOTIATION_OFFER REQUEST!");
        }

        /// <summary>
        /// Declines an offer on the server and then removes its form from the proposals, in that
        /// order.
        /// </summary>
        public void HandleNegotiationDeclineRequest(ShowOfferForm sof, string id)
        {
            NegotiationDeclineRequestPayload payload = new NegotiationDeclineRequestPayload
            {
                OfferId = id
            };
            byte[] outMessage;
            JsonChat.CreateRequest(3202, payload, out outMessage);
            SendCommandToCS(outMessage);
            RemoveProposal(sof);
            Console.WriteLine("GOT A PERFORMER_NEGOTIATION_DECLINE REQUEST!");
        }

        /// <summary>
        /// Accepts an offer on the server and then removes its form from the proposals, in the same
        /// order as the decline.
        /// </summary>
        public void HandleNegotiationAcceptRequest(ShowOfferForm sof, string id)
        {
            NegotiationAcceptRequestPayload payload = new NegotiationAcceptRequestPayload
            {
                OfferId = id
            };
            byte[] outMessage;
            JsonChat.CreateRequest(3201, payload, out outMessage);
            SendCommandToCS(outMessage);
            RemoveProposal(sof);
            Console.WriteLine("GOT A PERFORMER_NEGOTIATION_ACCEPT REQUEST!");
        }

        /// <summary>
        /// Removes offers the server reports as expired.
        /// </summary>
        private void HandleNegotiationExpireRequest(String json)
        {
            NegotiationExpireRequest request = JsonChat.ParseMessage<NegotiationExpireRequest>(json);
            int offerId = Convert.ToInt32(request.Data.OfferId);
            // If id is zero, remove all negotiation offers
            if (offerId == 0)
            {
                // ClearProposals reads each form's Visibility, so it runs on the UI thread.
                Dispatcher.Invoke(new Action(ClearProposals));
            }
            else
            {
                RemoveProposal(offerId);
            }
            
        }

        /// <summary>
        /// Sends a counter-offer for an existing offer id and returns whether SendCommandToCS
        /// reported success. Unlike accept and decline, it leaves the proposal list unchanged.
        /// </summary>
        public Boolean HandleCounterAcceptRequest(ShowCounterOfferForm scof, string id, int cpm, int duration)
        {
            NegotiationCounterOfferRequestPayload payload = new NegotiationCounterOfferRequestPayload
            {
                OfferId = id,
                OfferCPM = cpm.ToString(),
                OfferMinDuration = duration.ToString()
            };
            byte[] outMessage;
            JsonChat.CreateRequest(3203, payload, out outMessage);
            return SendCommandToCS(outMessage);
        }

        /// <summary>
        /// Parses a customer's counter-offer with the same request type as a first offer. It shows
        /// the counter as a new ShowOfferForm in the proposal list.
        /// </summary>
        private void HandleCustomerNegotiationCounterRequest(String json)
        {
            CustomerNegotiationOfferRequest request = 
                JsonChat.ParseMessage<CustomerNegotiationOfferRequest>(json);
            int offerId = Convert.ToInt32(request.Data.OfferId);
            int offerCPM = Convert.ToInt32(request.Data.OfferCPM);
            int offerTime = Convert.ToInt32(request.Data.OfferMinDuration);
            int offerExpires = Convert.ToInt32(request.Data.OfferExpiresIn);
            string offerNick = request.Data.OfferNickname;

            if (!Dispatcher.CheckAccess())
            {
                // When not on the UI thread, the JSON is handed to HandleCustomerNegotiationOffer
                // on the UI thread, which builds the same form from the same fields.
                Dispatcher.Invoke(new ShowOfferCounterDelegate(HandleCustomerNegotiationOffer), json);
                return;
            }
            ShowOfferForm form = new ShowOfferForm(this, offerId, offerNick, offerCPM, offerTime, offerExpires);
            AddProposal(form);
        }

        /// <summary>
        /// Each backing field is set before NotifyChange, so bindings that re-read the property get
        /// the new value. After this the label flag is true and the button is disabled.
        /// </summary>
        private void HandleAcceptGroupChat()
        {
            acceptGroupChatStarting = true;
            NotifyChange("AcceptGroupChatButtonLabel");
            acceptGroupChatButtonEnabled = false;
            NotifyChange("AcceptGroupChatButtonEnabled");
        }

        /// <summary>
        /// Starts showing a customer's webcam when the server reports that cam to cam began.
        /// </summary>
        private void HandleFlashCamStartRequest(String json)
        {

            bool hasNote = true;
            FlashCamStartRequest request = JsonChat.ParseMessage<FlashCamStartRequest>(json);

            // A message that fails to parse only shows an error in the chat window; no video is
            // started.
            if (request == null)
            {
                mainWindow.WriteSystemErrorMessage("Failed to start Cam2Cam.");
                return;
            }

            int customerId = Convert.ToInt32(request.Data.Id);
            int customerToken = Convert.ToInt32(request.Data.Token);
            // VideoHost is passed to StartCustomerVideo as the video id, together with the width
            // and height the server reports.
            string customerVideoId = request.Data.VideoHost;
            int customerVideoWidth = Convert.ToInt32(request.Data.VideoWidth);
            int customerVideoHeight = Convert.ToInt32(request.Data.VideoHeight);

            ErrorManager.LogMessage(3, logHeader + "Received FLASH_CAM_START, token " + customerToken + ".");

            // The customer must already be in the window's list, found by token. Otherwise the
            // start is logged as an error and ignored.
            SysCustomer customer = mainWindow.GetUserByToken(customerToken);
            ErrorManager.LogMessage(5, "HandleFlashCamStartRequest - " + json.ToString());

            if (customer != null)
            {
                StartCustomerVideo(customerVideoId, customerId, customer.Username, customerVideoWidth, customerVideoHeight);
                // hasNote is always true here and is passed to SetCam2CamButton for this
                // customer's token.
                mainWindow.SetCam2CamButton(customerToken, hasNote);
            }
            else
            {
                ErrorManager.LogError(2, errHeader + 
                                                                        "Received FLASH_CAM_START for a non-existing customer with token " + 
                                                                        customerToken + 
                                                                        ".");
            }
            
            ErrorManager.LogMessage(5, "GOT A PERFORMER HandleFlashCamStartRequest request complete!");

        } // function end

        /// <summary>
        /// Stops a customer's webcam by customer id and resets that customer's cam to cam button by
        /// token, with hasNote false.
        /// </summary>
        private void HandleFlashCamStopRequest(String json)
        {
            bool hasNote = false;
            FlashCamStopRequest request = JsonChat.ParseMessage<FlashCamStopRequest>(json);

            if (request == null)
            {
                mainWindow.WriteSystemErrorMessage("Failed to stop Cam2Cam.");
                return;
            }

            int customerId = Convert.ToInt32(request.Data.Id);
            int customerToken = Convert.ToInt32(request.Data.Token);

            ErrorManager.LogMessage(3, logHeader + "Received FLASH_CAM_STOP, token " + customerToken + ".");

            // Unlike the start, the stop doesn't first check that the customer exists in the list.
            StopCustomerVideo(customerId);
            mainWindow.SetCam2CamButton(customerToken, hasNote);
            ErrorManager.LogMessage(5, "GOT A PERFORMER HandleFlashCamStopRequest request complete!");

        } // function end

        /// <summary>
        /// Applies a topic set by a Monitor, tells the performer, and refreshes the displayed
        /// topic.
        /// </summary>
        private void HandleMonitorUpdateTopic(String json)
        {
            MonitorUpdateTopicRequest request = JsonChat.ParseMessage<MonitorUpdateTopicRequest>(json);

            String newTopic = request.Data.TopicText;

            ErrorManager.LogMessage(3, logHeader + "Received MONITOR_UPDATE_TOPIC. New topic: " + newTopic + ".");

            Topic = newTopic;

            // Only the empty string selects the "cleared" message; any other text, including
            // whitespace, is shown as the new topic.
            if (newTopic != "")
            {
                ShowActionMessage("A Monitor has changed the topic of your room to '" + newTopic + "'.");
            }
            else
            {
                ShowActionMessage("A Monitor has cleared your topic.");
            }

            RefreshDisplayedTopic(newTopic);
           
            Console.WriteLine("Received MONITOR_UPDATE_TOPIC REQUEST");
        }

        /// <summary>
        /// Replies to a Monitor's query with the current broadcast settings.
        /// </summary>
        private void HandleVideoSettingsGetRequest(String json)
        {
            GenericResponse request = JsonChat.ParseMessage<GenericResponse>(json);

            if (request == null)
            {
                mainWindow.WriteSystemErrorMessage("Failed to Get Video Settings.");
                return;
            }

            int outputWidth, outputHeight;
            // The output size comes from the OutputResolution setting, while the input size comes
            // from the live broadcaster's broadcastWidth and broadcastHeight.
            Broadcaster.GetDimensionsForResolution(this.OutputResolution, out outputWidth, out outputHeight);

            // VideoSettingsGetResponsePayload
            VideoSettingsGetResponsePayload payload = new VideoSettingsGetResponsePayload
            {
                Resolutions = this.AllResolutions,
                UseFMLE = (UseFMLE || UseExternal) ? "true" : "false",
                UseBuiltIn = UseFFMPEG.ToString().ToLower(),
                UseFlash = ((!UseFFMPEG) && (!UseFMLE)).ToString().ToLower(),
                AutoConfig = this.AutoConfig.ToString().ToLower(),
                VideoDevice = this.VideoDevice.Name,
                InputResolution = string.Format("{0}x{1}", broadcaster.broadcastWidth, broadcaster.broadcastHeight),
                OutputResolution = string.Format("{0}x{1}", outputWidth, outputHeight),
                FrameRate = FrameRate.ToString(),
                Bitrate = VideoBitrate.ToString(),
                DeInterlace = "false",
                AudioDevice = this.AudioDevice.Name,
                Channels = Channels.ToString(),
                SampleRate = this.SampleRate.ToString(),
                Audiobitrate = this.AudioBitrate.ToString(),
                AutoUnmute = AutoUnmuteAudio.ToString().ToLower(),
                Quality = this.EncodingQuality,
            };
            // The reply echoes the query's Command and Sequence so the server can match it to the
            // query.
            byte[] response = JsonChat.CreateResponse(request.Command, request.Sequence, payload);
            
            this.SendCommandToCS(response);


        }

        /// <summary>
        /// Applies video settings sent by a Monitor. The request is acted on only while the
        /// useFFMPEG field is true; otherwise it is silently ignored.
        /// </summary>
        private void HandleVideoSettingsSetRequest(String json)
        {
            VideoSettingsSetRequest request = JsonChat.ParseMessage<VideoSettingsSetRequest>(json);

            if (request == null)
            {
                mainWindow.WriteSystemErrorMessage("Failed to update Video Settings from HandleVideoSettingsSetRequest.");
                return;
            }

            if (useFFMPEG)
            {
                Boolean useFMLE = Convert.ToBoolean(request.Data.UseFMLE);
                // useExternal is worked out from the current UseFFMPEG and UseExternal properties,
                // not read from the request.
                Boolean useExternal = !this.UseFFMPEG && !this.UseExternal;
                Boolean useBuiltIn = Convert.ToBoolean(request.Data.UseBuiltIn);
                Boolean useFlash = !this.UseFFMPEG && !this.UseFMLE;
                string preset = request.Data.Preset;
                Boolean autoConfig = Convert.ToBoolean(request.Data.AutoConfig);
                string inputRes = request.Data.InputResolution;
                string outputRes = request.Data.OutputResolution;
                int frameRate = Convert.ToInt32(request.Data.FrameRate);
                int bitrate = Convert.ToInt32(request.Data.Bitrate);
                Boolean deInterlace = Convert.ToBoolean(request.Data.DeInterlace);
                int channels = Convert.ToInt32(request.Data.Channels);
                int sampleRate = Convert.ToInt32(request.Data.SampleRate);
                int audioBitrate = Convert.ToInt32(request.Data.AudioBitrate);
                Boolean autoUnmute = Convert.ToBoolean(request.Data.AutoUnmute);
                string quality = request.Data.Quality;

                // Only some of the parsed values go into the settings. The audio and video device
                // names and the aspect ratio come from the current settings, so this path never
                // changes devices.
                Broadcaster.BasicAVSettings avSettings = new Broadcaster.BasicAVSettings();
                avSettings.audioBitrate = audioBitrate;
                avSettings.aspectRatio = this.AspectRatio;
                avSettings.audioDeviceName = this.AudioDevice.Name;
                avSettings.autoConfig = autoConfig;
                avSettings.autoUnmuteAudio = autoUnmute;
                avSettings.bitrate = bitrate;
                avSettings.captureInterval = -1;
                avSettings.channels = channels;
                avSettings.outputFPS = frameRate;
                avSettings.useFFMPEG = useBuiltIn;
                avSettings.useFMLE = useFMLE;
                avSettings.useExternal = useExternal;
                avSettings.streamConfigAvailable = true;
                avSettings.videoDeviceName = this.VideoDevice.Name;
                ApplyMonitorVideoSettings(avSettings);
                Console.WriteLine("Received VIDEO_SETTINGS_SET REQUEST!");
            }


        }

        /// <summary>
        /// Marshals to the UI thread and waits. It then lets SetupAudioVideoForm.FinalizeSettings
        /// build the complete settings from the basic ones before ApplyVideoSettings uses them.
        /// </summary>
        private void ApplyMonitorVideoSettings(Broadcaster.BasicAVSettings settings)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new ApplyMonitorVideoSettingsDelegate(ApplyMonitorVideoSettings), settings);
                return;
            }
            Broadcaster.BasicAVSettings fullSettings;
            SetupAudioVideoForm.FinalizeSettings(settings, out fullSettings);
            ApplyVideoSettings(fullSettings, true);
        }

        /// <summary>
        /// Restarts the broadcast on the UI thread when a Monitor asks for it, as Help > Restart
        /// Broadcast does.
        /// </summary>
        private void HandleMonitorRestartBroadcast(String json)
        {
            MonitorRestartBroadcastRequest request = JsonChat.ParseMessage<MonitorRestartBroadcastRequest>(json);

            // Only the exact string "false" counts as failure and shows an error. Any other
            // Success value, including null or "False", goes on to restart.
            if (request.Data.Success == "false")
            {
                mainWindow.WriteSystemErrorMessage("Monitor attempted to restart Broadcast but this failed to complete.");
                return;
            }

            string restartBroadcastMessage = " reason: monitor requested to restart broadcast.";
            Dispatcher.Invoke(new Action(() => RestartBroadcast(restartBroadcastMessage)));

            ErrorManager.LogMessage(3, logHeader + "Received MONITOR_RESTART_BROADCAST.");
        }
        
        /// <summary>
        /// Shows a link sent through the chat server as an admin message followed by the link
        /// itself. A message that fails to parse is dropped without notice.
        /// </summary>
        private void HandleChatServerLink(String json)
        {
            ChatServerLinkRequest request = JsonChat.ParseMessage<ChatServerLinkRequest>(json);

            if (request == null)
            {
                return;
            }

            String messageColor;
            // A null or empty MessageColor becomes the empty string, so messageColor is never
            // null.
            if (request.Data.MessageColor == null || request.Data.MessageColor == "")
            {
                messageColor = "";
            }
            else
            {
                messageColor = request.Data.MessageColor;
            }
            
            String message = request.Data.LinkDescription;
            String url = request.Data.LinkUrl;
            String fromUser = request.Data.Nickname;

            // The text is written first so the link from WriteLink appears directly after the
            // "nickname: description" line.
            mainWindow.WriteChat("adminMessages adminStandard", fromUser + ": " + message, false, "", "");
            mainWindow.WriteLink(url);
        }


    }
}
