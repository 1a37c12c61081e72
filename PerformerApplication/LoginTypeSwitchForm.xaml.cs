/*
 * Lets the performer choose a login rate from groups of login types. Each group is shown as a list
 * row with its own combo box of rates. The constructor stores the groups and the current type id
 * before InitializeComponent, because the list's Initialized handler builds the rows while the
 * XAML loads. Picking a rate in any combo sets SelectedLoginType, which the caller reads after the
 * dialog returns true.
 */
using System;
using System.Windows;
using static Common.Chat.WebServices;
using Common.Chat;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Performer_Application_v5.x
{
    public partial class LoginTypeSwitchForm : Window
    {
        private ArrayList loginGroupList;
        private int defaultLoginTypeId;
        public LoginTypeSwitchForm(ArrayList loginGroupList, int defaultLoginTypeId)
        {
            this.loginGroupList = loginGroupList;
            this.defaultLoginTypeId = defaultLoginTypeId;
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
        }

        public LoginTypeInfo SelectedLoginType { get; set; }

        /// <summary>
        /// Each row's combo holds LoginRateOption text blocks carrying their LoginTypeInfo. With
        /// groups A {ids 3, 5} and B {id 7} and default 7, B gets combo position 0, A gets -1, and
        /// row 1 is selected. With no matching id, nothing is preselected.
        /// </summary>
        private void ListView_Initialized(object sender, EventArgs e)
        {
            // Set up the data model for display
            List<RateOptions> rateOptionsSource = new List<RateOptions>();

            int defaultLoginTypeGroupIndex = -1;
            int defaultLoginTypeSelectedIndex = -1;
            for (int i = 0; i < loginGroupList.Count; i++)
            {
                LoginGroupInfo loginGroup = (LoginGroupInfo)loginGroupList[i];

                ObservableCollection<TextBlock> itemsSource = new ObservableCollection<TextBlock>();
                for (int j = 0; j < loginGroup.types.Count; j++)
                {
                    LoginTypeInfo loginType = (LoginTypeInfo)loginGroup.types[j];

                    LoginRateOption rateOption = new LoginRateOption();
                    rateOption.Text = loginType.typeText;
                    rateOption.Info = loginType;
                    itemsSource.Add(rateOption);

                    if (loginType.id == defaultLoginTypeId)
                    {
                        defaultLoginTypeGroupIndex = i;
                        defaultLoginTypeSelectedIndex = j;
                    }
                }
                // The group index is known here because the inner loop has finished, so only the
                // matching group receives the default combo position.
                RateOptions rateOptions = new RateOptions() { title = loginGroup.name, description = loginGroup.description, rate = "Select a Rate: ", combo = itemsSource, selectedIndex = (i == defaultLoginTypeGroupIndex) ? defaultLoginTypeSelectedIndex : -1 };
                rateOptionsSource.Add(rateOptions);
            }
            // Bind the new data model to the ListView's ItemsSource attribute
            this.groupListView.ItemsSource = rateOptionsSource;
            // Select the item that matches the model's current login type
            this.groupListView.SelectedIndex = defaultLoginTypeGroupIndex;

            this.groupListView.Focus();
        }

        private void ChangeLoginButton_Click(object sender, RoutedEventArgs e)
        {
            // OK in the message returns and keeps the dialog open for another pick; Cancel falls
            // through and closes it with false.
            if (this.SelectedLoginType == null)
            {
                string message = "Nothing was selected, please try again or Cancel.";
                string caption = "Cancel Rate Setup";
                MessageBoxButton buttons = MessageBoxButton.OKCancel;
                MessageBoxImage icon = MessageBoxImage.Error;
                MessageBoxResult result = MessageBox.Show(message, caption, buttons, icon);
                if (result == MessageBoxResult.Cancel)
                {
                    LoginTypeSwitchForm newWindow = new LoginTypeSwitchForm(loginGroupList, defaultLoginTypeId);
                }
                else
                {
                    return;
                }
                DialogResult = false;
                return;
            }
            DialogResult = true;
        }

        /// <summary>
        /// When a combobox selection changes, set this.SelectedLoginType to the value of the selected login type info
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_SelectionChanged(object sender, EventArgs e)
        {
            // The cast relies on every combo item being a LoginRateOption built in
            // ListView_Initialized. A cleared selection keeps the previous choice, and the combo
            // changed last wins whichever row is selected.
            ComboBox comboBox = (ComboBox)sender;

            if (comboBox.SelectedItem == null)
            {
                return;
            }

            LoginRateOption rateSelected = (LoginRateOption)comboBox.SelectedItem;
            this.SelectedLoginType = rateSelected.Info;
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Selector selector = sender as Selector;
            // ListView derives from ListBox, so this scrolls the selected group row into view.
            if (selector is ListBox)
            {
                (selector as ListBox).ScrollIntoView(selector.SelectedItem);
            }
        }
    }

}
