/*
 * Contract for GraphicManufacturerInfo records. It answers whether a manufacturer ID needs data
 * collection and whether a graphics provider is responsible for one or several IDs, and it builds
 * and saves the current list.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IGraphicsManufacturerHelper
    {
        List<GraphicManufacturerInfo> GraphicManufacturers { get; }

        /// <summary>
        /// The list is passed by ref, so an implementation may append to it or swap in a new list,
        /// and the caller sees either change.
        /// </summary>
        void AppendCurrentManufatureInfo(GraphicManufacturerInfo manufacturerInfo, ref List<GraphicManufacturerInfo> currentManufacturersInfo);

        bool GetCollectDataRequired(string manufactureId);

        string ToString();

        bool CheckWorkingStatusResposibility(string graphicsProviderName, string manufactureId);

        /// <summary>
        /// Overload taking a HashSet of manufacturer IDs, so each ID reaches the check at most
        /// once.
        /// </summary>
        bool CheckWorkingStatusResposibility(string graphicsProviderName, HashSet<string> manufactureIds);

        void SaveCurrentManufactureInfo(List<GraphicManufacturerInfo> currentManufacturersInfo);
    }
}
