// Test helper standing in for WPF's System.Windows.Visibility, with its values.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
