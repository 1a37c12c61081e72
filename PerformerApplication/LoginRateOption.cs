/*
 * A text block that also carries a WebServices.LoginTypeInfo value alongside its displayed text.
 */
namespace Performer_Application_v5.x
{
  using System.Windows.Controls;
  
  using Common.Chat;
  
  public class LoginRateOption : TextBlock
  {
    public WebServices.LoginTypeInfo Info { get; set; }

    public override string ToString()
    {
      return Info.typeText;
    }
  }
}
