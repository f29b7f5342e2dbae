/*
 * Contract for keeping GraphicManufacturerInfo records in the file named by
 * ManufacturesFileFullName. It has members to load, write back, delete or replace that content,
 * and to read a version string for a given file path.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IGraphicsManufactureFileInfo
    {
        List<GraphicManufacturerInfo> GraphicManufacturers { get; }

        FileInfo ManufacturesFileFullName { get; }

        void ReadDeserializeObject();

        bool StoreSerializeString();

        bool FlusInfo();

        bool DeleteFile();

        void SaveCurrentManufactureInfo(List<GraphicManufacturerInfo> currentManufacturersInfo);

        string GetFileVersion(string filePath);

        string ToString();
    }
}
