/*
 * Data holder for one rate setting: its title, description and rate text, the choices as text
 * blocks, and the index of the chosen one.
 */
namespace Performer_Application_v5.x
{
  using System.Collections.ObjectModel;
  using System.Windows.Controls;
  
  public class RateOptions
  {
    public string title { get; set; }

    public string description { get; set; }

    public string rate { get; set; }

    public ObservableCollection<TextBlock> combo { get; set; }

    public int selectedIndex { get; set; }
  }
}
