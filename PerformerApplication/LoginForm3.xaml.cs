/*
 * Shows the login groups as a list, each row with a title, a description and a combo box of that
 * group's rate types, and returns the chosen LoginTypeInfo through SelectedLoginType.
 * ListView_Initialized builds the rows from the group list and preselects the type whose id
 * matches the default id. Picking in any combo box sets SelectedLoginType, and the Next button
 * closes the dialog with true only once that property is set.
 */
using System;
using System.Windows.Controls;
using static Common.Chat.WebServices;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;

namespace Performer_Application_v5.x
{
    public partial class LoginForm3 : Window
    {
        /// <summary>
        /// Holds LoginGroupInfo items, each with a types list of LoginTypeInfo; the casts in
        /// ListView_Initialized throw on any other element type.
        /// </summary>
        private readonly ArrayList loginGroupList;
        private readonly int defaultLoginTypeId;

        public LoginTypeInfo SelectedLoginType { get; set; }

        public LoginForm3( ArrayList loginGroupList, int defaultLoginTypeId )
        {
            this.loginGroupList = loginGroupList;
            this.defaultLoginTypeId = defaultLoginTypeId;

            this.InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
        }

        void ListView_Initialized( object sender, EventArgs e )
        {
            var optionsList = new List<RateOptions>();
            // Both stay -1 when no type matches the default id, which leaves every combo box and
            // the list without a selection. Example: a match at group 1, position 2 selects row 1
            // and sets its combo to index 2.
            int defaultGroup = -1;
            int defaultIndex = -1;

            // Add the data to the form
            for ( int group = 0; group < this.loginGroupList.Count; group++ )
            {
                var loginGroup = (LoginGroupInfo)this.loginGroupList[group];
                var comboItems = new ObservableCollection<TextBlock>();
                for ( int type = 0; type < loginGroup.types.Count; type++ )
                {
                    var loginType = (LoginTypeInfo)loginGroup.types[type];

                    var item = new LoginRateOption
                    {
                        Text = loginType.typeText,
                        Info = loginType
                    };

                    comboItems.Add( item );
                    if ( loginType.id == this.defaultLoginTypeId )
                    {
                        defaultGroup = group;
                        defaultIndex = type;
                    }
                }

                // The inner loop has already set defaultGroup for this group, so this check sees a
                // match found in the same group.
                optionsList.Add( new RateOptions
                {
                    title = loginGroup.name,
                    description = loginGroup.description,
                    rate = "Select a Rate: ",
                    combo = comboItems,
                    selectedIndex = ( group == defaultGroup ) ? defaultIndex : -1
                } );
            }

            this.groupListView.ItemsSource = optionsList;

            // Setup the form for input
            this.groupListView.SelectedIndex = defaultGroup;
            this.groupListView.Focus();
        }

        void ChooseLoginButton_Click( object sender, RoutedEventArgs e )
        {
            // OK on the prompt returns and keeps the dialog open for another pick; Cancel closes
            // it with false.
            if ( this.SelectedLoginType == null )
            {
                if ( MessageBox.Show( "Nothing was selected, please try again or Cancel.",
                    "Cancel Rate Setup", MessageBoxButton.OKCancel, MessageBoxImage.Hand ) == MessageBoxResult.Cancel )
                {
                    var login = new LoginForm3( this.loginGroupList, this.defaultLoginTypeId );
                }
                else
                {
                    return;
                }
                DialogResult = false;
                return;
            }
            // Setting DialogResult closes the modal dialog, and the caller reads this value back.
            DialogResult = true;
        }

        void ComboBox_SelectionChanged( object sender, EventArgs e )
        {
            var comboBox = (ComboBox)sender;

            // Sometimes get null pointer on closing form...
            if ( comboBox.SelectedItem == null ) return;

            var item = (LoginRateOption)comboBox.SelectedItem;
            this.SelectedLoginType = item.Info;
        }

        void ListView_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // ListView derives from ListBox, so the selected group row is scrolled into view.
            var listBox = sender as System.Windows.Controls.Primitives.Selector;
            if ( listBox is ListBox )
            {
                ( listBox as ListBox ).ScrollIntoView( listBox.SelectedItem );
            }
        }
    }
}
