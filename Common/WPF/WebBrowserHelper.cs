/*
 * Defines an attached Html property that, when set on a WebBrowser, displays the string as its
 * document.
 */
namespace Common.WPF
{
    using System.Windows;
    using System.Windows.Controls;

    public class WebBrowserHelper
    {
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached(
                "Html",
                typeof( string ),
                typeof( WebBrowserHelper ),
                new PropertyMetadata( HtmlChanged ) );

        public static void SetHtml( DependencyObject d, string value )
        {
            d.SetValue( HtmlProperty, value );
        }

        /// <summary>
        /// A null value shows an empty html document instead.
        /// </summary>
        static void HtmlChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            ( d as WebBrowser ).NavigateToString( e.NewValue as string ?? "<html></html>" );
        }
    }
}
