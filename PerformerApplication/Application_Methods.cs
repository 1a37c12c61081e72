/*
 * Persists the app's capture, sound, blocking and layout preferences through the generated
 * Settings class, and handles the update and alert checks and the chat-mode switches for break,
 * busy or fake show, party, group show and login type. Most mode changes build a JSON request with
 * JsonChat.CreateRequest and send it through SendCommandToCS. Before a login-type request goes
 * out, the target type is stored in pendingLoginTypeInfo, and the party and group toggles switch
 * back to previousLoginTypeInfo. Dialogs store their outcome in the shared DialogResult member,
 * which later code such as ToggleChat reads. Quick messages are edited locally, pushed to their
 * ten buttons and menu items, and saved on the server by one worker thread per changed slot.
 */
namespace Performer_Application_v5.x
{
	using System;

	using System.Collections;
	using System.ComponentModel;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Markup;
	using System.Windows.Media.Animation;
	using System.Web;
	using Common.Chat;
	using Common.Chat.Messages;
	using Common.Util;
	using Performer_Application_v5.x.Properties;
	using Common.Forms;

	public partial class App : System.Windows.Application, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Copies every persisted property into Settings.Default and then writes them all with one
		/// Save call. It reads the live column widths from mainWindow, so it can only run once the
		/// main window exists.
		/// </summary>
		public void SaveSettings()
		{
			Settings.Default.VideoSavedDevice = VideoDeviceName;
			Settings.Default.AudioSavedDevice = AudioDeviceName;
			Settings.Default.ChannelsSaved = Channels;
			Settings.Default.AspectRatioSaved = AspectRatio;
			Settings.Default.AudioBitrateSaved = AudioBitrate;
			Settings.Default.VideoBitrateSaved = VideoBitrate;
			Settings.Default.FrameRateSaved = FrameRate;
			Settings.Default.AudioSaved = AudioLevel;
			Settings.Default.MuteSaved = AudioMuted;
			Settings.Default.AutoUnmuteSaved = AutoUnmuteAudio;
			Settings.Default.AutoConfigSaved = AutoConfig;
			Settings.Default.CaptureIntervalSaved = CaptureInterval;
			Settings.Default.SampleRateSaved = SampleRate;
			Settings.Default.EncodingQualitySaved = EncodingQuality;
			Settings.Default.UseFMLESaved = UseFMLE;
			Settings.Default.UseFFMPEGSaved = UseFFMPEG;
			Settings.Default.UseExternalSaved = UseExternal;
			// Stores ActualWidth, the width as last laid out, so the saved column sizes match what
			// the user last saw on screen.
			Settings.Default.FirstColumnWidth = mainWindow.firstColumn.ActualWidth;
			Settings.Default.SecondColumnWidth = mainWindow.secondColumn.ActualWidth;
			Settings.Default.ThirdColumnWidth = mainWindow.thirdColumn.ActualWidth;
			Settings.Default.ShowSound = PlayShowSound;
			Settings.Default.GroupSound = PlayGroupSound;
			Settings.Default.TipSound = PlayTipSound;
			Settings.Default.PlayOldTipSound = PlayOldTipSound;
			Settings.Default.PledgeSound = PlayPledgeSound;
			Settings.Default.BoostSound = PlayBoostSound;
			Settings.Default.PlayFreeVoteSound = PlayFreeVoteSound;
			Settings.Default.BlockingBasicChat = BlockingBasicChat;
			Settings.Default.BlockingGuestChat = BlockingGuestChat;
			Settings.Default.BlockingFCWhispers = BlockingFCWhisper;
			Settings.Default.BlockingPaidWhispers = BlockingPaidWhisper;
			Settings.Default.BlockingVIPWhispers = BlockingVIPWhisper;
			Settings.Default.AutoSendQMs = AutoSendQMs;
            Settings.Default.QMToolBarVisible = QMToolBarVisible;
			Settings.Default.ShowPartyDialog = ShowPartyDialog;
			Settings.Default.EnableNoiseGate = EnableNoiseGate;
			Settings.Default.AttackNoiseGate = NoiseGateAttack;
			Settings.Default.HoldNoiseGate = NoiseGateHold;
			Settings.Default.ThresholdNoiseGate = NoiseGateThreshold;
			Settings.Default.BaselineTestNoiseGate = EnableNoiseGateBaselineTest;

			Settings.Default.Save();
		}

		/// <summary>
		/// Restores the properties that SaveSettings writes, apart from the column widths, and then
		/// corrects two settings before the rest are loaded.
		/// </summary>
		public void LoadSettings()
		{
			VideoDeviceName = Settings.Default.VideoSavedDevice;
			AudioDeviceName = Settings.Default.AudioSavedDevice;
			Channels = Settings.Default.ChannelsSaved;
			AspectRatio = Settings.Default.AspectRatioSaved;
			AudioBitrate = Settings.Default.AudioBitrateSaved;
			VideoBitrate = Settings.Default.VideoBitrateSaved;
			FrameRate = Settings.Default.FrameRateSaved;
			AudioLevel = Settings.Default.AudioSaved;
			AudioMuted = Settings.Default.MuteSaved;
			AutoUnmuteAudio = Settings.Default.AutoUnmuteSaved;
			AutoConfig = Settings.Default.AutoConfigSaved;
			CaptureInterval = Settings.Default.CaptureIntervalSaved;
			SampleRate = Settings.Default.SampleRateSaved;
			EncodingQuality = Settings.Default.EncodingQualitySaved;
			UseFMLE = Settings.Default.UseFMLESaved;
			UseFFMPEG = Settings.Default.UseFFMPEGSaved;
			UseExternal = Settings.Default.UseExternalSaved;

			// With AutoConfig on, any stored channel count is overridden to 1.
			if (AutoConfig)
			{
				Channels = 1;
			}

			// Exactly one encoder choice is expected. If all three flags or none of them are set,
			// the choice falls back to FFMPEG alone and the correction is saved at once. When
			// exactly two are set, the flags are left as they are.
			if ((UseFFMPEG && UseFMLE && UseExternal) || (!UseFFMPEG && !UseFMLE && !UseExternal))
			{
				UseFFMPEG = true;
				UseFMLE = false;
				UseExternal = false;
				Settings.Default.UseFFMPEGSaved = UseFFMPEG;
				Settings.Default.UseFMLESaved = UseFMLE;
				Settings.Default.UseExternalSaved = UseExternal;
				Settings.Default.Save();
			}

			PlayShowSound = Settings.Default.ShowSound;
			PlayGroupSound = Settings.Default.GroupSound;
			PlayTipSound = Settings.Default.TipSound;
			PlayOldTipSound = Settings.Default.PlayOldTipSound;
			PlayPledgeSound = Settings.Default.PledgeSound;
			PlayBoostSound = Settings.Default.BoostSound;
			PlayFreeVoteSound = Settings.Default.PlayFreeVoteSound;
			BlockingBasicChat = Settings.Default.BlockingBasicChat;
			BlockingGuestChat = Settings.Default.BlockingGuestChat;
			BlockingFCWhisper = Settings.Default.BlockingFCWhispers;
			BlockingPaidWhisper = Settings.Default.BlockingPaidWhispers;
			BlockingVIPWhisper = Settings.Default.BlockingVIPWhispers;
			AutoSendQMs = Settings.Default.AutoSendQMs;
            QMToolBarVisible = Settings.Default.QMToolBarVisible;
			ShowPartyDialog = Settings.Default.ShowPartyDialog;
			EnableNoiseGate = Settings.Default.EnableNoiseGate;
			NoiseGateAttack = Settings.Default.AttackNoiseGate;
			NoiseGateHold = Settings.Default.HoldNoiseGate;
			NoiseGateThreshold = Settings.Default.ThresholdNoiseGate;
			EnableNoiseGateBaselineTest = Settings.Default.BaselineTestNoiseGate;
		}

		#region Alerts and Updates code
		/// <summary>
		/// Fetches the server's version info behind a non-modal wait form and compares it with
		/// ChatUtil.AppVersion. A required update is offered first; otherwise, when
		/// compareWithLatest is set, an optional newer release is offered; otherwise "no update" is
		/// reported only when informWhenNoUpdate is set. The return value only says whether the web
		/// call succeeded, not whether an update was offered.
		/// </summary>
		public bool CheckWebVersion( bool informWhenNoUpdate, bool compareWithLatest )
		{
			bool result;
            WebServices.WebVersion wv;

            MessageForm form = new MessageForm("Update", "Checking for update");
            form.Show();
            // Refresh forces the wait form to paint before the blocking web call holds the UI
            // thread.
            form.Refresh();

			result = WebServices.GetWebVersionInfo(out wv);
            
            form.Close();

            if (result)
			{                
				// CheckWebAlerts later compares alert versions with this stored server version, so
				// version-specific alerts only match after this method has run.
				version = wv.version;	// store version on server (= version of newest app)

				string title = "";
				string message = "";
				bool forceUpdate = false;
				bool allowCheckBox = true;
				bool showUpdateForm = false;

				// The upgrade is mandatory when the server sets cutoff or when a non-empty
				// minVersion is higher than the running app. For example, app 5.1.0 with
				// minVersion 5.2.0 gives a result of 1, so forceUpdate is set.
				if (NewerVersion(ChatUtil.AppVersion, wv.version) != 0 )
				{
					// new version on the server
					if (wv.cutoff ||
						(wv.minVersion != "" && NewerVersion(ChatUtil.AppVersion, wv.minVersion) == 1))
					{
						title = "New mandatory version";
                        message = "Version " + wv.version + " of the Performer App is now available." + Environment.NewLine + Environment.NewLine;  
                        message += "When pressing \"Upgrade Now\" the download of the new app will start and this application will shut down. Choosing \"Exit\" ends the Performer App without downloading the new version." + Environment.NewLine + Environment.NewLine;
						message += wv.warningText;
						forceUpdate = true;				
					}
					else
					{
						title = "New version available";
                        message = "Version " + wv.version + " of the Performer App is now available." + Environment.NewLine + Environment.NewLine;
                        message += "It is suggested that you press \"Upgrade Now\", the download of the new app will then start and this application will exit. If pressing \"Upgrade Later\" this program will continue and you will be alerted again the next time you start the Performer App. \"Exit\" ends the program without downloading the new version." + Environment.NewLine + Environment.NewLine;
						message += wv.warningText;
					}
					showUpdateForm = true;
				}
				else if ( compareWithLatest && wv.latestVersion.Length > 0 && NewerVersion(ChatUtil.AppVersion, wv.latestVersion) != 0 )
				{
					// newer latest version on the server
					title = "A new version is available";
                    message = "Version " + wv.latestVersion + " of the Performer App is now available." + Environment.NewLine + Environment.NewLine;
                    message += "This is recently released and is so far an optional update." + Environment.NewLine;
                    message += "Press \"Upgrade Now\" to start the download of the new version and to exit this app. Select \"Upgrade Later\" to continue using your current version.";
					// For the optional latest release, allowCheckBox is false, so the update form
					// gets no checkbox.
					allowCheckBox = false;
					showUpdateForm = true;
				}
				else if ( informWhenNoUpdate )
				{
					StandardDialogs.ShowInfo("No new version is available.", "Update check");
				}

				// show the update form
				if (showUpdateForm)
				{
					NewVersionForm form1 = new NewVersionForm( title, message, forceUpdate, allowCheckBox );
					// The dialog's outcome goes into the shared DialogResult member rather than a
					// local variable.
					DialogResult = form1.ShowDialog();
					if (DialogResult == true)
					{
						// if upgrade, then go to the upload URL and close the app
						Common.Util.Internet.OpenURL( wv.url, true );
						// After the download page is opened, the process ends immediately with
						// exit code 1 and skips normal application shutdown.
						Environment.Exit(1);
					}
				}
			}
			return result;
		}

		/*
		 * Compares the version numbers of two app versions
		 * 
		 * return values: 1 --> newVersion is higher than currentVersion
		 *				  0 --> newVersion is not higher than currentVersion
		 *				 -1 --> one of the version strings had an incorrect format
		 * */
		protected int NewerVersion(String currentVersion, String newVersion)
		{
			int result = 0;
			Int32 major1, minor1, build1;
			Int32 major2, minor2, build2;

			if (GetVersionNumbers(currentVersion, out major1, out minor1, out build1) && 
				GetVersionNumbers(newVersion, out major2, out minor2, out build2))
			{
				if (major2 > major1)
				{
					result = 1;
				}
				else if (major2 == major1)
				{
					if (minor2 > minor1)
					{
						result = 1;
					}
					else if (minor2 == minor1)
					{
						if (build2 > build1)
						{
							result = 1;
						}
					}
				}
			}
			else
			{
				result = -1;	// something went wrong, one of the version strings was incorrect format
			}

			return result;
		}

		/*
		 * Gets the version numbers from an app version string
		 * */
		protected bool GetVersionNumbers(String versionString, out Int32 major, out Int32 minor, out Int32 build)
		{
			bool result = false;

			// The out parameters must be assigned on every path, including the failure path.
			major = minor = build = 0;

			String[] parts = versionString.Split('.');
			if (parts.Length >= 3)
			{
				major = Common.Util.Conversion.StrToInt(parts[0]);
				minor = Common.Util.Conversion.StrToInt(parts[1]);
				build = Common.Util.Conversion.StrToInt(parts[2]);
				result = true;
			}
			return result;
		}

		// checks if there are any new alert messages
		public bool CheckWebAlerts(Int32 modelId)
		{
			bool result;
			WebServices.WebAlert[] resultArray;

            MessageForm form = new MessageForm("Alert", "Retrieving application alerts.");
            form.Show();
            form.Refresh();

			result = WebServices.GetWebAlertInfo(modelId, performer.WebserviceKey, out resultArray);

            form.Close();

			if (result && resultArray != null)
			{
				for (Int32 i = 0; i < resultArray.Length; i++)
				{
					// An alert counts as active only when the server's own currentTime lies
					// strictly between startDate and endDate, so the local clock plays no part.
					if (resultArray[i].startDate < resultArray[i].currentTime && resultArray[i].endDate > resultArray[i].currentTime)
					{
						// An alert whose version is empty or only whitespace applies to every
						// version; otherwise it must equal the stored server version exactly.
						if (resultArray[i].version.Trim().Length == 0 || resultArray[i].version == version)
                        {
                            // A trimmed url longer than four characters is shown as a web page in
                            // a modal dialog; otherwise the plain details text is shown in a
                            // message box.
                            if (resultArray[i].url.Trim().Length > 4)
                            {
                                WebPageDialogForm alertForm = new WebPageDialogForm(resultArray[i].title, resultArray[i].url);
                                alertForm.ShowDialog();
                            }
                            else
                            {
                                MessageBox.Show(resultArray[i].details, resultArray[i].title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                            }
						}
					}
				}
			}
			return result;
		}
		#endregion

		#region Chat Methods
		/// <summary>
		/// Refuses while a private or group show is running. When the performer is online, it asks
		/// for confirmation and then logs out and back in. When the performer is offline, it just
		/// starts chat through ToggleChat.
		/// </summary>
		public void ToggleChatSpecial()
		{
			bool doLogout = false;

			if (IsOnShow)
			{
				StandardDialogs.ShowWarning("You can't logout from chat during a show.\nYou must first end the show by pressing the \"End Show\"-button.", "Not allowed");
				return;
			}
			else if (IsOnGroupShow)
			{
				StandardDialogs.ShowWarning("You can't logout from chat during a show.\nYou must first end the show by pressing the \"Cancel Group Show\"-button.", "Not allowed");
				return;
			}	

			if (IsOnChat)
			{
				if (System.Windows.MessageBox.Show("This will log you out. Are you sure you want to continue?", "Confirm Logout",
					System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Hand) == MessageBoxResult.OK)
				{
					// doLogout is set only on this path, so the reconnect below never runs after
					// ToggleChat has just logged the performer in.
					doLogout = true;
				}
				else
				{
					return;
				}
			}
			else
			{
                ToggleChat();
			}

			// we're currently online (likely no show) so let's go ahead and actually disconnect
			// note :: this should effectively logout our user and then login again
            if (IsOnChat)
            {
                if (doLogout)
                {
                    Logout();
                    // loginSuccessful is cleared between Logout and Login so that Login starts
                    // from a not-logged-in state.
                    loginSuccessful = false;
                    Login();
                }
            }			
		}

		/// <summary>
		/// Starts or stops the chat connection depending on the onChat field, and flips IsOnChat
		/// only when that step succeeds. Without a performer object, it only shows an error.
		/// </summary>
		public void ToggleChat()
		{
			if (performer != null)
			{
				bool success = false;

                // Repainting here shows the pressed button in its current state before the
                // possibly slow connect or disconnect.
                this.mainWindow.Refresh();	// ensure that the current button is rendered as it should be (is currently on Press)

				// first start the chat connection
				if (!onChat)
				{
					success = StartChat();
				}
				else
				{
					success = StopChat();	// stop the chat connection
				}

				if (success)
				{
					IsOnChat = !IsOnChat;

					// force the rendering of the current button, so that the user gets feedback. 
					// By default, the rendering is first done at the end of the current process
					this.mainWindow.Refresh();

					ShowActionMessage((onChat ? "You are now logged into the chat system." : "You are now logged out of the chat system.") );
				}
				else
				{
					// The retry hint is skipped when the shared DialogResult is false, meaning the
					// last dialog result stored there was a cancel.
					if (DialogResult != false)
					{             
						ShowActionMessage("Try again, if problem persists please logout and try again.");
					}
				}
			}
			else
			{
				StandardDialogs.ShowError("You are not logged in." + Environment.NewLine + "Shutdown and Restart the Performer Application!", "Not logged in error.");
			}
		}



            /// <summary>
            /// Starting a break is refused during a show, a group show or a party, while ending a
            /// break is always allowed. The request is only sent when chat is connected and cs is
            /// set.
            /// </summary>
            public void ToggleBreak()
            {
                if (!onBreak && IsOnShow)
                {
                    StandardDialogs.ShowError("You are not allowed to take a break when in a show!", "Break not allowed");
                    return;
                }
                else if (!onBreak && currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.LPG_GROUP_SHOW)
                {
                    StandardDialogs.ShowError("You are not allowed to take a break when in a Group Show!", "Break not allowed");
                    return;
                }
                else if (!onBreak && currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.LPG_PARTY)
                {
                    StandardDialogs.ShowError("You are not allowed to take a break while in Party Chat!", "Break not allowed");
                    return;
                }

                if (IsOnChat && cs != null)
                {
                    bool success = false;

                    // A pending limbo state is cleared before the break request is sent.
                    if (DoLimbo)
                    {
                        doLimbo = false;
                    }

                    ShowActionMessage(onBreak ? "Sending request to end break to server." : "Sending break request to server.");

                    byte[] requestData;
                    // Request code 3001 is sent while on break and 3000 otherwise.
                    JsonChat.CreateRequest(onBreak ? 3001 : 3000, null, out requestData);
                    success = SendCommandToCS(requestData);

                    // When ending a break, onBreak is cleared locally even if the send failed, so
                    // the performer is never stuck on break; the failure is only logged as a
                    // warning. When starting a break, onBreak is not changed in this method.
                    if (success || onBreak)
                    {
                        if (onBreak)
                            onBreak = !onBreak;

                        if (!success)
                        {
                            ErrorManager.LogError(Common.Util.ErrorManager.LoggingLevel.LL_WARNING, "Didn't receive confirmation from server, but leaving Break.");
                        }
                    }
                    else
                    {
                        ShowActionMessage("Break failed.");
                    }
                }
                else
                {
                    StandardDialogs.ShowError("You must be logged into the Chat Server to go on a break!" + Environment.NewLine + "Click the Start Chat button to begin!", "Not online");
                }
            }

            /// <summary>
            /// Sends request code 3016 while onFake is set and 3015 otherwise. It is refused only
            /// when trying to enter from a party. onFake is not changed here, and WST_TRIBBLE sites
            /// only get different wording in the messages.
            /// </summary>
            public void ToggleFakeShow()
            {
                bool success = false;

                if (!onFake && currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.LPG_PARTY)
                {
                    StandardDialogs.ShowError("You are not allowed to enter a fake show while in Party Chat!", "Fake Show Not Allowed!");
                    return;
                }

                if (performer.SiteType == SysPerformer.PERFORMER_SITE_TYPE.WST_TRIBBLE)
                {
                    ShowActionMessage(onFake ? "Sending request to end fake show." : "Sending request to start a fake show.");
                }
                else
                {
                    ShowActionMessage(onFake ? "Sending request to leave busy-mode." : "Sending request to enter enter busy-mode.");
                }

                byte[] requestData;
                JsonChat.CreateRequest(onFake ? 3016 : 3015, null, out requestData);
                success = SendCommandToCS(requestData);

                if (!success)
                {
                    if (performer.SiteType == SysPerformer.PERFORMER_SITE_TYPE.WST_TRIBBLE)
                    {
                        ShowActionMessage("Fake Show failed. This often happens if a show is in the process of starting!");
                    }
                    else
                    {
                        ShowActionMessage("Busy mode failed. This often happens if a session is in the process of starting!");
                    }
                }
            }

            /// <summary>
            /// Enters party chat, after an optional confirmation dialog, by switching to login type
            /// 5 in group 5. When already in a party, it switches back to the login type stored in
            /// previousLoginTypeInfo and then repaints the main window.
            /// </summary>
            public void ToggleParty()
		{
			// if we're not currently logged in as party, we need to log in as party
			if (currentLoginTypeInfo.groupId != SysPerformer.PERFORMER_LOGIN_GROUP.LPG_PARTY)
			{
				if (!showPartyDialog)
				{
					// first send the server the login type request
					ShowActionMessage("Sending request to start a Party.");
					// A failed switch is only written to the window's system messages; the method
					// still continues to the repaint.
					if (!SwitchLoginType( 5, 5, "Party Chat" ) )
					{
						mainWindow.WriteSystemErrorMessage("Failed to switch to Party Chat.");
					}
				}
				else
				{
					// show the confirm form for the party
					PartyConfirmForm form = new PartyConfirmForm();
					DialogResult = form.ShowDialog();
					if (DialogResult == true)
					{
						// first send the server the login type request
						ShowActionMessage("Sending request to start a Party.");
						if (!SwitchLoginType(5, 5, "Party Chat"))
						{
							mainWindow.WriteSystemErrorMessage("Failed to switch to Party Chat.");
						}

						// if the "Do not ask again" was checked then turn off the party confirm form now
						if (form.CheckBoxChecked)
						{
							ShowPartyDialog = false;
							SaveSettings();
						}
					}
					else
					{
						// Cancelling returns early, so the final repaint is skipped.
						return;
					}
				}
			}
			else
			{
				// we are already party, we need to send the login type request for the previous login type
				ShowActionMessage("Sending request to end Party.");
				// SwitchLoginType sends nothing when the stored previous type has a zero id or
				// group or empty text, and that case is reported here as a failure to end the
				// party.
				if (!SwitchLoginType(previousLoginTypeInfo.id, (int) previousLoginTypeInfo.groupId, previousLoginTypeInfo.typeText))
				{
					mainWindow.WriteSystemErrorMessage("Failed to end Party Chat.");
				}
			}
			mainWindow.Refresh();
		}

		/// <summary>
		/// Opens the group show form filled with the last used defaults. When the form is accepted,
		/// the defaults are stored and a group show request is sent. When already in a group show,
		/// it switches back to the previous login type.
		/// </summary>
		public void ToggleGroupChat()
		{
			if (currentLoginTypeInfo.groupId != SysPerformer.PERFORMER_LOGIN_GROUP.LPG_GROUP_SHOW)
			{
				GroupForm groupForm = new GroupForm(this);

				groupForm.CountdownSeconds = defaultCountdown;
				groupForm.DurationSeconds = defaultDuration;
				groupForm.Description = defaultDescription;
				groupForm.CreditGoal = defaultCreditGoal;
				groupForm.MinimumPledge = defaultMinimumPledge;
                groupForm.PretendAmount = defaultPretendAmount;
		
				DialogResult = groupForm.ShowDialog();
				if (DialogResult == true)
				{
					// The accepted values become the new defaults before the request is sent, so
					// they are kept even if sending fails.
					defaultCreditGoal = groupForm.CreditGoal;
					defaultCountdown = groupForm.CountdownSeconds;
					defaultDuration = groupForm.DurationSeconds;
					defaultDescription = groupForm.Description;
					defaultMinimumPledge = groupForm.MinimumPledge;
					defaultPretendAmount = groupForm.PretendAmount;

                    // send the server the login type request
                    if (SwitchLoginTypeToGroupChat(defaultCreditGoal, defaultCountdown, defaultDuration, defaultDescription, defaultMinimumPledge, defaultPretendAmount))
                    {
                        ShowActionMessage("Sending request to start a Group Show.");
                    }
				}
			}
			else
			{
				ShowActionMessage("Sending request to end Group Chat.");
				if (!SwitchLoginType(previousLoginTypeInfo.id, (int) previousLoginTypeInfo.groupId, previousLoginTypeInfo.typeText))
				{
					mainWindow.WriteSystemErrorMessage("Failed to end Group Chat.");
				}
			}
		}

		/// <summary>
		/// Has to run on the UI thread; when called from another thread, it re-invokes itself
		/// through the Dispatcher. On the UI thread it marks login type 83 in the group-show group
		/// as pending and sends request 3040, with all numeric group settings written as strings in
		/// the payload.
		/// </summary>
		public bool SwitchLoginTypeToGroupChat(int creditGoal, int countdownSeconds, int durationSeconds, string description, int minimumPledge, int pretendAmount)
		{
			bool success = false;

			// jump to the main thread if we're not on the right thread
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new SwitchLoginTypeGroupDelegate(SwitchLoginTypeToGroupChat), new Object[] { creditGoal, countdownSeconds, durationSeconds,description, minimumPledge, pretendAmount });
			}
			else
			{
				// The pending type is set before sending, so the group-show target is already in
				// place whenever the server's response to the switch is handled.
				pendingLoginTypeInfo.id = 83;
                pendingLoginTypeInfo.groupId = SysPerformer.PERFORMER_LOGIN_GROUP.LPG_GROUP_SHOW;
				pendingLoginTypeInfo.typeText = "Group Show";

				LoginTypeRequestPayload loginPayload = new LoginTypeRequestPayload();
				loginPayload.LoginType = pendingLoginTypeInfo.id.ToString();
				loginPayload.GroupCountdown = countdownSeconds.ToString();
				loginPayload.GroupCreditGoal = creditGoal.ToString();
				loginPayload.GroupDuration = durationSeconds.ToString();
				loginPayload.GroupDescription = description;
				loginPayload.GroupMinPledge = minimumPledge.ToString();
                loginPayload.GroupPretend = pretendAmount.ToString();

				byte[] requestData;
				JsonChat.CreateRequest(3040, loginPayload, out requestData);
				success = SendCommandToCS(requestData);

                // pendingTopic takes the description whether or not the send succeeded.
                pendingTopic = description;
            }
			return success;
		}
        /// <summary>
        /// Fetches this performer's available login types behind a wait form and lets the user pick
        /// one, with the saved LoginTypeId preselected. It sends request 3040 only when the chosen
        /// id differs from the current one.
        /// </summary>
        public void ChooseLoginType()
        {
            // jump to the main thread if we're not on the right thread
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ChooseLoginTypeDelegate(ChooseLoginType), new Object[] { });
            }
            else
            {
                if (performer == null)
                {
                    return;
                }

                ArrayList loginTypes;

                MessageForm form = new MessageForm("Retrieving data", "Please wait while getting the performer login types.");
                form.Show();
                form.Refresh();

                // we want to grab up all the login types for this user and then allow them to choose which type they want
                if (!WebServices.GetWebLoginTypes(performer.Id, performer.WebserviceKey, out loginTypes))
                {
                    form.Close();
                    mainWindow.WriteSystemErrorMessage("Failed to retrieve list of performer login types.");
                    return;
                }
                    

                form.Close();
                LoginTypeSwitchForm switchForm = new LoginTypeSwitchForm(loginTypes, Settings.Default.LoginTypeId);
                form.Close();
                DialogResult = switchForm.ShowDialog();

                // we want to request a login type change if we have a selected type
                if (DialogResult == true)
                {
                    // The pending type is recorded from the selection even when it equals the
                    // current type and nothing is sent.
                    pendingLoginTypeInfo.id = switchForm.SelectedLoginType.id;
                    pendingLoginTypeInfo.groupId = switchForm.SelectedLoginType.groupId;
                    pendingLoginTypeInfo.typeText = switchForm.SelectedLoginType.typeText;

                    // request the login type switch
                    if (currentLoginTypeInfo.id != pendingLoginTypeInfo.id)
                    {
                        LoginTypeRequestPayload loginPayload = new LoginTypeRequestPayload();
                        loginPayload.LoginType = pendingLoginTypeInfo.id.ToString();

                        byte[] requestData;
                        JsonChat.CreateRequest(3040, loginPayload, out requestData);
                        bool success = SendCommandToCS(requestData);

                        if (!success)
                        {
                            mainWindow.WriteSystemErrorMessage("Failed to switch login-type, try again.");
                        }
                    }
                    else
                    {
                        ShowActionMessage("Failed to change Login-Type. You are already using the Login-Type selected!");
                    }
                }
            }
        }

		/// <summary>
		/// Validates its arguments, records the target as pending, and sends request 3040 with only
		/// the type id. A zero typeId, a zero groupId or an empty typeText makes it return false
		/// without sending anything or showing a message.
		/// </summary>
		public bool SwitchLoginType( int typeId, Int32 groupId, String typeText )
		{
			bool success = false;

			// jump to the main thread if we're not on the right thread
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new SwitchLoginTypeDelegate(SwitchLoginType), new Object[] { typeId, groupId, typeText });
			}
			else
			{
				if (typeId != 0 && groupId != 0 && typeText != "")
				{
					pendingLoginTypeInfo.id = typeId;
					// groupId arrives as an integer and is cast to the login-group enum without a
					// range check.
					pendingLoginTypeInfo.groupId = (SysPerformer.PERFORMER_LOGIN_GROUP) groupId;
					pendingLoginTypeInfo.typeText = typeText;

					LoginTypeRequestPayload loginPayload = new LoginTypeRequestPayload();
					loginPayload.LoginType = pendingLoginTypeInfo.id.ToString();

					byte[] requestData;
					JsonChat.CreateRequest(3040, loginPayload, out requestData);
					success = SendCommandToCS(requestData);

					if (!success)
					{
						mainWindow.WriteSystemErrorMessage("Failed to switch Chat Type.");
					}
				}
			}
			return success;
		}
		#endregion

		#region Party Methods
		/// <summary>
		/// Records the current credit and tip totals as the baselines for the party that is
		/// starting.
		/// </summary>
		public void ResetPartyCredits()
		{
			numberOfCreditsAtPartyStart = totalCredits;
			numberOfTipsAtPartyStart = numberOfTips;
		}
		#endregion

		#region Quick Message Methods
		/// <summary>
		/// Opens the editor on the performer's quick messages. After it is accepted, each of the
		/// ten slots whose description or message changed is updated in place and saved on the
		/// server by its own thread, and the buttons and menus are refreshed at the end. Both
		/// arrays must have at least ten entries.
		/// </summary>
		public void ConfigureQuickMessage()
		{
			SysPerformer.QuickMessage[] QMs = performer.QuickMessages;

			QuickMessageForm form = new QuickMessageForm(QMs);
			DialogResult = form.ShowDialog();

			if (DialogResult == true)
			{
				SysPerformer.QuickMessage[] newQMs = form.GetQuickMessages();
				for (int i = 0; i < 10; i++)
				{
					if (QMs[i].desc != newQMs[i].desc ||
						QMs[i].message != newQMs[i].message)
					{

						QMs[i].desc = newQMs[i].desc;
						QMs[i].message = newQMs[i].message;

						// start a thread to save the data on the server
						Thread saveQMThread = new Thread(new ParameterizedThreadStart(this.SaveQMThreadProc));
						saveQMThread.Name = "QmSave" + i;
						saveQMThread.Start(i);
					}
				}
				UpdateQuickMessages();
			}
		}

		/// <summary>
		/// Fills the ten toolbar buttons and ten menu items from the performer's quick messages, in
		/// matching order. A null or empty description shows "Not Set" with a fixed tooltip;
		/// otherwise the description is the label and the message is the tooltip. For example, slot
		/// index 2 with description "Hi" gives the menu header "QM3: Hi".
		/// </summary>
		private void UpdateQuickMessages()
		{
			String showText;
			String toolTip;

			Button[] buttons = new Button[] { mainWindow.QuickMessage1, mainWindow.QuickMessage2, mainWindow.QuickMessage3, mainWindow.QuickMessage4, mainWindow.QuickMessage5, mainWindow.QuickMessage6, mainWindow.QuickMessage7, mainWindow.QuickMessage8, mainWindow.QuickMessage9, mainWindow.QuickMessage10 };
			MenuItem[] menus = new MenuItem[] { mainWindow.quickMessage1, mainWindow.quickMessage2, mainWindow.quickMessage3, mainWindow.quickMessage4, mainWindow.quickMessage5, mainWindow.quickMessage6, mainWindow.quickMessage7, mainWindow.quickMessage8, mainWindow.quickMessage9, mainWindow.quickMessage10 };

			for (int i = 0; i < 10; i++)
			{
				if (performer.QuickMessages[i].desc == null ||
						performer.QuickMessages[i].desc.Length == 0)
				{
					showText = "Not Set";
					toolTip = "No chat message assigned.";
				}
				else 
				{
					showText = performer.QuickMessages[i].desc;
					toolTip = performer.QuickMessages[i].message;
				}
				
				buttons[i].Content = showText;
				buttons[i].ToolTip = toolTip;

				menus[i].Header = "QM" + (i + 1) + ": " + showText;
				menus[i].ToolTip = toolTip;
			}

		}

		// threadproc for the saving of quickmessages
		private void SaveQMThreadProc(Object index)   // expects Int32 index
		{
			bool success;
			String resultString;

			String logMsgPrefix = "QM-save: ";
			String logErrorPrefix = "ERR " + logMsgPrefix;
			try
			{
				Int32 i = (Int32)index;
				success = WebServices.SaveQuickMessage(performer.Id, i + 1, performer.QuickMessages[i].desc, performer.QuickMessages[i].message, performer.WebserviceKey, out resultString);
				if (success)
				{
					ErrorManager.LogMessage(4, logMsgPrefix + "Index " + (i + 1) + " saved successfully.");
				}
				else
				{
					// Free text is URL-encoded so that characters such as & or = in the message
					// cannot break the report's query string.
					Common.Util.ServerErrorReporter.ReportError(615, ("model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode(resultString) + "&index=" + (i + 1) + "&desc=" + HttpUtility.UrlEncode(performer.QuickMessages[i].desc) + "&message=" + HttpUtility.UrlEncode(performer.QuickMessages[i].message)));
					ErrorManager.LogError(ErrorManager.LoggingLevel.LL_ERROR, logErrorPrefix + "Failed to save index " + (i + 1) + ", error message = " + resultString );
				}
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(ErrorManager.LoggingLevel.LL_SEVERE, logErrorPrefix + "Exception: " + ex.Message);
			}
		}

		// Sends a chat-box QM to the current chat window of a client
		public void UseQuickMessage(String message)
		{
			try
			{
				mainWindow.chatTextBox.Text = message + " ";
			}
			catch
			{
			}
			finally
			{
				// This branch sits in finally, so it runs even if setting the text failed.
				if (AutoSendQMs)
				{
                    HandlePerformerChatMessageRequest();
				}
				else
				{
					// Focus moves briefly to the send button and then back to the text box, after
					// the caret is placed at the end.
					mainWindow.sendChatButton.Focus();
					mainWindow.chatTextBox.SelectionStart = mainWindow.chatTextBox.Text.Length + 2;
					mainWindow.chatTextBox.Focus();
				}
			}
		}
		#endregion
	}
}
