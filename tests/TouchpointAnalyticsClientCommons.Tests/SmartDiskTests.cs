using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class SmartDiskTests : IDisposable
    {
        /// <summary>
        /// A folder per test instance; Dispose removes it with everything written into it.
        /// </summary>
        private readonly DirectoryInfo _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SmartDiskTests" + Guid.NewGuid().ToString("N")));

        public SmartDiskTests()
        {
            Library.Start();
        }

        public void Dispose()
        {
            _folder.Delete(true);
        }

        private FileInfo Write(string name, params string[] lines)
        {
            var file = new FileInfo(Path.Combine(_folder.FullName, name));
            File.WriteAllLines(file.FullName, lines);
            return file;
        }

        [Fact]
        public void ToolOutputFilesParseIntoDriveRecords()
        {
            // Each drive line is followed by one line of its attributes, separated by ';'. Drive
            // "x" has no numeric index and is dropped with its attributes, so the serials are SN1
            // twice and SN3 once.
            var smart = DiskCheckUtils.ParseGetSmartOutputFile(Write(DiskCheckUtils.DATA_FILE_NAME,
                "0,SN1,Model One,FW1,SSD,SATA",
                "5,Reallocated Sectors Count,0033,PO,64,64,0A,0,1F,OK;9,Power-On Hours,0032,O,63,63,0,0,100,OK",
                "x,SN2,Model Two,FW2,HDD,SATA",
                "5,Reallocated Sectors Count,0033,PO,64,64,0A,0,0,OK",
                "1,SN3,Model Three,FW3,HDD,NVMe",
                "194,Temperature,0022,O,28,30,0,0,1C,OK"));
            var selfTests = EtdSmartCmdUtils.ParseGetSmartOutputFile(Write(EtdSmartCmdUtils.DATA_FILE_NAME,
                "0,SN1,Model One,FW1,SSD",
                "1,1200,0,0,0,100,Completed without error;2,1100,0,0,1F,90,Aborted by host"));

            Assert.Equal(new[] { "SN1", "SN1", "SN3" }, smart.Select(a => a.DriveSerialNumber).OrderBy(s => s));
            var hours = smart.Single(a => a.AttributeID == 9);
            // Attribute numbers are read as hex: "63" gives 99 and raw "100" gives 256. The
            // interface comes from the drive line's sixth field.
            Assert.Equal(new object[] { 99, 256, "SATA" }, new object[] { hours.AttributeNormal, hours.AttributeRawLo, hours.InterfaceType });
            Assert.Equal(2, selfTests.Count);
            var aborted = selfTests.Single(t => t.TestType == 2);
            // In a self-test entry "1F" is hex for 31, while 1100 hours and 90 percent are
            // decimal.
            Assert.Equal(new object[] { "SN1", 1100L, 31, 90, "Aborted by host" }, new object[] { aborted.DriveSerialNumber, aborted.PowerOnHour, aborted.Status, aborted.Percent, aborted.StatusDescription });
        }

        [Fact]
        public void UnsignedToolsFailTheCheckThatGatesRunningThem()
        {
            // The files exist but carry no signature, so the check that gates running them fails.
            Write(DiskCheckUtils.EXE_FILE_NAME, "MZ");
            Write(EtdSmartCmdUtils.EXE_FILE_NAME, "MZ");

            Assert.False(DiskCheckUtils.ExecutableIsSigned(_folder.FullName));
            Assert.False(EtdSmartCmdUtils.ExecutableIsSigned(_folder.FullName));
        }
    }
}
