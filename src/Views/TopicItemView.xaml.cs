/*
 * Code-behind for a topic item that only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalvaNex.WindowsClient.Views;

public partial class TopicItemView : UserControl {
    public TopicItemView() {
        InitializeComponent();
    }
}
