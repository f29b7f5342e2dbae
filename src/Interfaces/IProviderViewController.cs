/*
 * Supplies WPF UserControl views by index, each in a small and an expanded form, with ViewCount
 * giving how many exist.
 */
using System.Windows.Controls;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IProviderViewController
    {
        int ViewCount { get; }

        UserControl GetSmallView(int index);

        UserControl GetExpandedView(int index);
    }
}
