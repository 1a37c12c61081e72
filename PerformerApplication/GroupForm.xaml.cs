/*
 * Collects the settings for a group chat show in a modal dialog and closes with true only once
 * they pass every check. The constructor fills two combo boxes from the countdown and package
 * lists in app.config. It keeps parallel arrays of seconds, minute labels and minimum credits
 * whose positions match the combo items. Callers read the choices back through the properties
 * after the dialog returns. Cancel closes it with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Performer_Application_v5.x;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class GroupForm : Window
    {
        private App app;
        /// <summary>
        /// Countdown lengths in seconds, in the same order as the countdown combo items, so a combo
        /// index reads its value here.
        /// </summary>
        private int[] countdownValues;
        /// <summary>
        /// Minute labels from integer division of the seconds, so 150 seconds shows as "2".
        /// </summary>
        private string[] countdownItems;
        private int[] durationValues;
        private string[] durationItems;
        /// <summary>
        /// Lowest credit goal allowed for each show length, indexed like durationValues.
        /// </summary>
        private int[] minimumCredits;

        public GroupForm(App app)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            this.app = app;

            // --- initialize ---
            System.Collections.ArrayList durations = app.config.groupPackages;
            System.Collections.ArrayList countdowns = app.config.countdownOptions;

            countdownValues = new int[countdowns.Count];
            countdownItems = new string[countdowns.Count];
            // Stays 0 unless an entry is flagged default; with several flagged entries the last
            // one wins, because later matches overwrite it.
            int selectedCountdownIndex = 0;
            for (int i = 0; i < countdowns.Count; i++)
            {
                int value = ((App.GroupChatDuration)countdowns[i]).durationSeconds;
                countdownValues[i] = value;
                countdownItems[i] = (value/60).ToString();
                comboBoxCountdown.Items.Add(countdownItems[i]);
                if (((App.GroupChatDuration)countdowns[i]).isDefault)
                    selectedCountdownIndex = i;

            }

            durationValues = new int[durations.Count];
            durationItems = new string[durations.Count];
            minimumCredits = new int[durations.Count];
            int selectedDurationIndex = 0;
            for (int i = 0; i < durations.Count; i++)
            {
                int value = ((App.GroupChatDuration)durations[i]).durationSeconds;
                durationValues[i] = value;
                durationItems[i] = (value/60).ToString();
                minimumCredits[i] = ((App.GroupChatDuration)durations[i]).minimumCredits;
                comboBoxShowLength.Items.Add(durationItems[i]);
                if (((App.GroupChatDuration)durations[i]).isDefault)
                    selectedDurationIndex = i;
            }

            // update defaults:
            comboBoxCountdown.SelectedIndex = selectedCountdownIndex;
            comboBoxShowLength.SelectedIndex = selectedDurationIndex;

            // --- done ---
            textBoxCreditGoal.Text = minimumCredits[selectedDurationIndex].ToString();

        }

        /// <summary>
        /// Write-only switch that enables or disables just the two combo boxes; the text boxes and
        /// slider stay editable.
        /// </summary>
        public bool EnableAll
        {
            set
            {
                if (value)
                {
                    comboBoxCountdown.IsEnabled = true;
                    comboBoxShowLength.IsEnabled = true;
                }
                else
                {
                    comboBoxCountdown.IsEnabled = false;
                    comboBoxShowLength.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Reads and writes the seconds value stored for the countdown; a value
        /// not in the list selects the first entry.
        /// </summary>
        public int CountdownSeconds
        {
            get
            {
                return countdownValues[comboBoxCountdown.SelectedIndex];
            }
            set
            {
                for (int i = 0; i < countdownValues.Length; i++)
                    if (countdownValues[i] == value)
                    {
                        comboBoxCountdown.SelectedIndex = i;
                        return;
                    }
                comboBoxCountdown.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Works in the same seconds as durationSeconds; an unmatched value selects the first show
        /// length.
        /// </summary>
        public int DurationSeconds
        {
            get
            {
                return durationValues[comboBoxShowLength.SelectedIndex];
            }
            set
            {
                for (int i = 0; i < durationValues.Length; i++)
                    if (durationValues[i] == value)
                    {
                        comboBoxShowLength.SelectedIndex = i;
                        return;
                    }
                comboBoxShowLength.SelectedIndex = 0;
            }
        }

        public int CreditGoal
        {
            get
            {
                // Parses as the Start check does, flooring decimals such as 150.7 to 150.
                return (int)Math.Floor(double.Parse(textBoxCreditGoal.Text));
            }
            set
            {
                textBoxCreditGoal.Text = value.ToString();
            }
        }

        public string Description
        {
            get
            {
                return textBoxDescription.Text;
            }
            set
            {
                textBoxDescription.Text = value;
            }
        }
        public int MinimumPledge
        {
            get
            {
                return Int32.Parse(textBoxMinimumPledge.Text);
            }
            set
            {
                textBoxMinimumPledge.Text = value.ToString();
            }
        }  
         public int PretendAmount
        {
            get
            {
                // After OnTrackBarValueChanged has snapped the slider, this is 0, 10, 20 or 30.
                return Convert.ToInt32(trackBarPretendAmount.Value);
            }
            set
            {
                trackBarPretendAmount.Value = value;
            }
        }      
        private void OnTrackBarValueChanged(object sender, EventArgs e)
        {
            // Snaps the 0 to 30 slider to tens: 5 and below go to 0, up to 15 to 10, below 25 to
            // 20, the rest to 30, so 15 gives 10 but 25 gives 30. Setting Value raises this
            // handler again, and the new multiple of ten ends the repeat here.
            if (trackBarPretendAmount.Value % 10 != 0) // if not divisible by 10, then set to nearest.  
            {
                if (trackBarPretendAmount.Value <= 5)
                {
                    trackBarPretendAmount.Value = 0;
                }
                else if (trackBarPretendAmount.Value <= 15)
                {
                    trackBarPretendAmount.Value = 10;
                }
                else if (trackBarPretendAmount.Value < 25)
                {
                    trackBarPretendAmount.Value = 20;
                }
                else
                {
                    trackBarPretendAmount.Value = 30;
                }
            }
        }

        /// <summary>
        /// Runs on double-click and keyboard focus so the whole entry is selected and typing
        /// replaces it.
        /// </summary>
        private void SelectedFocus(Object sender, RoutedEventArgs e)
        {
            TextBox input = sender as TextBox;
            if (input != null)
            {
                input.SelectAll();
            }
        }

        private void SelectedFocusOnMouseLeftButton(Object sender, MouseButtonEventArgs e)
        {
            TextBox input = sender as TextBox;
            // Only a click on an unfocused box is consumed, so the mouse does not place the caret
            // and undo the selection. Focus then raises GotKeyboardFocus, which selects all; later
            // clicks pass through.
            if (input != null && !input.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                input.Focus();
            }
        }

        /// <summary>
        /// The first failing check shows its message and leaves the dialog open. The order is: both
        /// combos, then non-empty goal, pledge and description, then parsing, the pledge range, and
        /// finally the goal against the show minimum. Only exactly empty text counts as missing, so
        /// a description of spaces passes.
        /// </summary>
        private void GroupButton_Click(object sender, RoutedEventArgs e)
        {
            int index = -1;
            if ((index = comboBoxCountdown.SelectedIndex) == -1 || index >= countdownItems.Length)
            {
                StandardDialogs.ShowError("Please select a value for the Group Chat countdown.", "Missing Countdown!");
                return;
            }
            if ((index = comboBoxShowLength.SelectedIndex) == -1 || index >= durationValues.Length)
            {
                StandardDialogs.ShowError("Please select a value for the Group Chat show length.", "Missing Show Length!");
                return;
            }
            if (textBoxCreditGoal.Text.CompareTo("") == 0)
            {
                StandardDialogs.ShowError("Please enter a numeric value for the Group Chat goal.", "Missing Goal!");
                return;
            }
            if (textBoxMinimumPledge.Text.CompareTo("") == 0)
            {
                StandardDialogs.ShowError("Please enter a numeric value for the minimum Group Chat pledge.", "Missing Pledge!");
                return;
            }
            if (textBoxDescription.Text.CompareTo("") == 0)
            {
                StandardDialogs.ShowError("Please enter a description for your Group Chat.", "Missing Description!");
                return;
            }


            int creditGoal = 0;
            try
            {
                // Parsing as double then flooring accepts decimals, so "99.9" becomes 99.
                creditGoal = (int)Math.Floor(double.Parse(textBoxCreditGoal.Text));
            }
            catch (Exception ex)
            {
                Common.Util.ErrorManager.LogError(1, "Error parsing credit goal -- " + ex.Message);
                StandardDialogs.ShowError("The value entered for the Credit Goal needs to be a number", "Error");
                return;
            }

            int pledge = 0;
            try
            {
                pledge = Int32.Parse(textBoxMinimumPledge.Text);
            }
            catch (Exception ex)
            {
                StandardDialogs.ShowError("The value entered for the minimum pledge needs to be a number. " + ex.Message, "Error");
                return;
            }

            // Both bounds are inclusive: with a range of 5 to 100, both 5 and 100 pass while 4
            // fails.
            if ((pledge < app.ConfigInfo.groupChatMinPledge) || (pledge > app.ConfigInfo.groupChatMaxPledge))
            {
                string errorMessage = String.Format("The minimum pledge must be a value between {0} and {1} credits.", app.ConfigInfo.groupChatMinPledge, app.ConfigInfo.groupChatMaxPledge);
                StandardDialogs.ShowError(errorMessage, "Error");
                return;
            }


            int durationIndex = comboBoxShowLength.SelectedIndex;
            // With a selected show minimum of 500, a goal of 499 is refused and 500 passes.
            if (creditGoal < minimumCredits[durationIndex])
            {
                string errorMessage = String.Format("Shows that are " + durationItems[durationIndex] + " minutes long or more, must have a credit goal of " + minimumCredits[durationIndex] + " or more.");
                StandardDialogs.ShowError(errorMessage, "Error");
                return;
            }
            // Closes the window so ShowDialog returns true, after which the caller reads the
            // properties.
            DialogResult = true;
        }

        #region "Button clicked"

        private void GroupButtonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }
        #endregion
    }
}
