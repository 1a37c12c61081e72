/*
 * Data holder pairing a rules text with the brush used to draw it.
 */
namespace Performer_Application_v5.x
{
  public class RulesList
  {
    public string rules { get; set; }
    public System.Windows.Media.Brush colors { get; set; }
  }
}
