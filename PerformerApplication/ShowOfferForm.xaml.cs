/*
 * Shows one customer's show offer with its price per minute, minimum duration and the seconds left
 * before it expires. Accept and Decline answer the offer through the App, which then removes the
 * form through ExpireCallback; Counter lets the performer send a counter offer. The App's timer
 * and the chat-server thread call UpdateExpireText and ExpireCallback, so both hand their work to
 * the window's Dispatcher. BeginInvoke is used because those callers hold the proposals lock,
 * which the UI thread also takes.
 */
using System;
using System.Windows;

namespace Performer_Application_v5.x
{
    public partial class ShowOfferForm : Window
    {
        private App app;

        public int NegotiationId { get; private set; }

        /// <summary>
        /// Seconds left before the offer expires, counted down by the App's timer.
        /// </summary>
        public int CountdownSeconds { get; set; }

        public ShowOfferForm(App app, int offerId, string nickname, int cpm, int minDuration, int expiresInSeconds)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            this.app = app;
            NegotiationId = offerId;
            CountdownSeconds = expiresInSeconds;
            labelNickname.Content = nickname;
            labelCpm.Content = "Price per minute: " + cpm;
            labelDuration.Content = "Minimum duration: " + minDuration;
            UpdateExpireText();
        }

        public void UpdateExpireText()
        {
            Dispatcher.BeginInvoke((Action)(() => labelExpires.Content = "Expires in " + CountdownSeconds + " seconds"));
        }

        /// <summary>
        /// The offer was answered, withdrawn or has expired, so the form closes.
        /// </summary>
        public void ExpireCallback()
        {
            Dispatcher.BeginInvoke((Action)Close);
        }

        private void buttonAccept_Click(object sender, RoutedEventArgs e)
        {
            app.HandleNegotiationAcceptRequest(this, NegotiationId.ToString());
        }

        private void buttonDecline_Click(object sender, RoutedEventArgs e)
        {
            app.HandleNegotiationDeclineRequest(this, NegotiationId.ToString());
        }

        private void buttonCounter_Click(object sender, RoutedEventArgs e)
        {
            new ShowCounterOfferForm(app, NegotiationId.ToString()).ShowDialog();
        }
    }
}
