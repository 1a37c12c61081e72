/*
 * Lists each rule string as a RulesList row and returns the user's choice through DialogResult:
 * Accept gives true, Decline gives false.
 */
using System.Windows;

using System.Collections;
using System.Collections.Generic;

namespace Performer_Application_v5.x
{
	public partial class RulesForm : Window
	{
    private ArrayList rulesList;
    public RulesForm( int performer, ArrayList rulesList )
		{
      this.InitializeComponent();
      this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			this.Owner = Application.Current.MainWindow;

      this.rulesList = rulesList;
      List<RulesList> rulesSource = new List<RulesList>();
      
      // Each element is cast to string, so any other type throws; an empty list leaves ItemsSource
      // unset. The same list is reassigned on each pass, so all the rules end up shown.
      foreach (string rules in rulesList)
      {
        rulesSource.Add(new RulesList() { rules = rules });
        listViewRules.ItemsSource = rulesSource;
      }
    }

		private void BroadcastAcceptButton_Click( object sender, RoutedEventArgs e )
		{
			DialogResult = true;
		}

		private void BroadcastDeclineButton_Click( object sender, RoutedEventArgs e )
		{
			DialogResult = false;
		}
	}
}
