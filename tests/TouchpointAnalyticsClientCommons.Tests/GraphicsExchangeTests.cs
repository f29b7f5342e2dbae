using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Graphic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.SharedMemory;
using IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicDataModel;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class GraphicsExchangeTests : IDisposable
    {
        private readonly GraphicsManufacturerHelper _helper;

        public GraphicsExchangeTests()
        {
            Library.Start();
            _helper = new GraphicsManufacturerHelper();
        }

        public void Dispose()
        {
            ((IGraphicsManufactureFileInfo)_helper).DeleteFile();
            DirectoryInfo folder = _helper.ManufacturesFileFullName.Directory;
            if (folder.Exists && !folder.EnumerateFileSystemInfos().Any())
                folder.Delete();
        }

        [Fact]
        public void WorkingStatusIsRetriedOnlyOnceTheRecordIsOlderThanTheThreshold()
        {
            var staleFailure = new WorkingStatusInfo { Status = false, RecordTime = DateTime.Now.AddDays(-8) };
            var freshFailure = new WorkingStatusInfo { Status = false, RecordTime = DateTime.Now.AddDays(-6) };
            var freshSuccess = new WorkingStatusInfo { Status = true, RecordTime = DateTime.Now };

            // The threshold is 7 days: an 8-day-old failure is retried, a 6-day-old one is not,
            // and a success always passes.
            Assert.True(new WorkingStatusResponsibility("GraphicsCard", staleFailure, 7).ProcessInformation());
            Assert.False(new WorkingStatusResponsibility("GraphicsCard", freshFailure, 7).ProcessInformation());
            Assert.True(new WorkingStatusResponsibility("GraphicsCard", freshSuccess, 7).ProcessInformation());
            // With a threshold of 0, even the 8-day-old failure gives false.
            Assert.False(new WorkingStatusResponsibility("GraphicsCard", staleFailure, 0).ProcessInformation());
        }

        [Fact]
        public void ManufacturersFileKeepsTheStatusAndResetsAStaleFailure()
        {
            IGraphicsManufacturerHelper helper = _helper;
            helper.SaveCurrentManufactureInfo(new List<GraphicManufacturerInfo>
            {
                new GraphicManufacturerInfo
                {
                    ManufacturerID = "8086", ManufacturerName = "Intel", DataUsingWMI = true,
                    ManufacturerStatusInfo = new List<WorkingStatusInfo>
                    {
                        new WorkingStatusInfo { Name = "GraphicsCard", Status = false, RecordTime = DateTime.Now.AddDays(-1) },
                        new WorkingStatusInfo { Name = "GraphicsSettings", Status = false, RecordTime = DateTime.Now.AddDays(-31) }
                    }
                }
            });

            // The status name is matched without regard to case.
            Assert.False(helper.CheckWorkingStatusResposibility("graphicscard", "8086"));
            // The 31-day-old failure is past the threshold, so it is retried and the record is
            // reset.
            Assert.True(helper.CheckWorkingStatusResposibility("GraphicsSettings", "8086"));
            Assert.False(helper.GetCollectDataRequired("8086"));

            // A new helper reads the file, showing the reset was saved with Status true and a
            // fresh time.
            GraphicManufacturerInfo stored = Assert.Single(new GraphicsManufacturerHelper().GraphicManufacturers);
            Assert.Equal("Intel", stored.ManufacturerName);
            WorkingStatusInfo settings = stored.ManufacturerStatusInfo[1];
            Assert.True(settings.Status);
            Assert.True(settings.RecordTime > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void AppendedVendorIsSavedAndADeletedFileStaysEmpty()
        {
            IGraphicsManufacturerHelper helper = _helper;
            helper.SaveCurrentManufactureInfo(new List<GraphicManufacturerInfo>
            {
                new GraphicManufacturerInfo
                {
                    ManufacturerID = "8086", ManufacturerName = "Intel", DataUsingWMI = true,
                    ManufacturerStatusInfo = new List<WorkingStatusInfo> { new WorkingStatusInfo { Name = "GraphicsCard", Status = true, RecordTime = DateTime.Now } }
                }
            });
            var current = new List<GraphicManufacturerInfo>();
            helper.AppendCurrentManufatureInfo(new GraphicManufacturerInfo { ManufacturerID = "10DE", ManufacturerName = "Nvidia" }, ref current);

            // The appended vendor is saved after the ones already in the file.
            Assert.Equal(new[] { "8086", "10DE" }, new GraphicsManufacturerHelper().GraphicManufacturers.Select(item => item.ManufacturerID));

            ((IGraphicsManufactureFileInfo)_helper).DeleteFile();
            // With no file, a status check passes and does not recreate the file.
            Assert.True(helper.CheckWorkingStatusResposibility("GraphicsCard", "8086"));
            Assert.False(_helper.ManufacturesFileFullName.Exists);
        }

        [Fact]
        public void SharedMemoryModelReadsBackInTheSameProcess()
        {
            var written = new List<GraphicsCardModel> { new GraphicsCardModel { ManufacturerId = "10DE", ChipName = "GraphicsExchangeTests", BusId = 3 } };
            var sharedMemory = new SharedMemoryHelper(SharedMemoryHelper.GraphicCardType);

            // The list goes in by ref; the read below goes through the same shared memory in this
            // process.
            sharedMemory.CreateOrOpenViewStream(ref written);

            List<GraphicsCardModel> read = JsonConverter.DeserializeObject<List<GraphicsCardModel>>(sharedMemory.CreateOrOpenViewStreamRead());
            GraphicsCardModel card = Assert.Single(read);
            Assert.Equal("10DE", card.ManufacturerId);
            Assert.Equal("GraphicsExchangeTests", card.ChipName);
            Assert.Equal(3, card.BusId);
        }
    }
}
