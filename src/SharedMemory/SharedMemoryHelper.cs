/*
 * Passes strings between processes through a named memory-mapped region and a named mutex, picked
 * for each provider kind in the constructor. Each public method opens or creates the region, waits
 * on the mutex, then reads or writes through a view stream, so callers that use the same provider
 * take turns. Strings are stored in BinaryWriter's length-prefixed form, which is what the read
 * method's ReadString expects. Failures are logged and turn writes into no-ops and reads into an
 * empty string.
 */
using log4net;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.SharedMemory
{
    public class SharedMemoryHelper
    {
        private const string GRAPHICS_CARD_SH_MUTEX_NAME = "SystemWide_GPUCoreSharedMutex_1FE8ED6A319";
        private const string GRAPHICS_CARD_SH_IMAGE_NAME = "GraphicsCoreCard";
        private const string GRAPHICS_SETTINGS_SH_MUTEX_NAME = "SystemWide_GPUCoreSharedMutex_1FE8ED6A320";
        private const string GRAPHICS_SETTINGS_SH_IMAGE_NAME = "GraphicsCoreSetting";
        private const string GRAPHICS_TEMPERATURE_SH_MUTEX_NAME = "SystemWide_GPUCoreSharedMutex_1FE8ED6A321";
        private const string GRAPHICS_TEMPERATURE_SH_IMAGE_NAME = "GraphicsCoreTemperature";
        /// <summary>
        /// This size is used only when the region is first created, and a region that already
        /// exists keeps its size. A string, its length prefix and the offset must fit within it.
        /// </summary>
        private static long _nonPersistedSHImageCapacity = 4096;
        public static string GraphicCardType { get { return "GraphicsCard"; } }
        public static string GraphicsSettingsType { get { return "GraphicsSettings"; } }
        public static string GraphicsTemperatureType { get { return "GraphicsTemperature"; } }
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SharedMemoryHelper));
        /// <summary>
        /// These keep their initial values when no provider matches. The mapping calls then throw,
        /// the error is logged, and every public method does nothing.
        /// </summary>
        private readonly string _nonPersistedSHImageName = string.Empty;
        private readonly string _mutexName = string.Empty;
        /// <summary>
        /// The match ignores case, so "graphicscard" picks the same region and mutex as
        /// "GraphicsCard". Each provider has its own region and mutex, so different providers never
        /// block each other.
        /// </summary>
        public SharedMemoryHelper(string provider)
        {
            if (string.Equals(provider, GraphicCardType, System.StringComparison.OrdinalIgnoreCase))
            {
                _nonPersistedSHImageName = GRAPHICS_CARD_SH_IMAGE_NAME;
                _mutexName = GRAPHICS_CARD_SH_MUTEX_NAME;
            }
            else if (string.Equals(provider, GraphicsSettingsType, System.StringComparison.OrdinalIgnoreCase))
            {
                _nonPersistedSHImageName = GRAPHICS_SETTINGS_SH_IMAGE_NAME;
                _mutexName = GRAPHICS_SETTINGS_SH_MUTEX_NAME;
            }
            else if (string.Equals(provider, GraphicsTemperatureType, System.StringComparison.OrdinalIgnoreCase))
            {
                _nonPersistedSHImageName = GRAPHICS_TEMPERATURE_SH_IMAGE_NAME;
                _mutexName = GRAPHICS_TEMPERATURE_SH_MUTEX_NAME;
            }
        }
        /// <summary>
        /// CreateNew fails when the name is already in use. The error is logged and null is
        /// returned.
        /// </summary>
        private MemoryMappedFile CreateNewSharedMemory()
        {
            try
            {
                return MemoryMappedFile.CreateNew(_nonPersistedSHImageName, _nonPersistedSHImageCapacity);
            }
            catch (System.ArgumentOutOfRangeException ex)
            {
                LOG.Debug("ArgumentOutOfRange Exception in SharedMemoryHelper::CreateNewSharedMemory.Error " + ex.Message);
            }
            catch (System.ArgumentException ex)
            {
                LOG.Debug("Argument Exception in SharedMemoryHelper::CreateNewSharedMemory.Error " + ex.Message);
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception in SharedMemoryHelper::CreateNewSharedMemory.Error " + ex.Message);
            }
            return null;
        }
        private MemoryMappedFile CreateOrOpenSharedMemory()
        {
            try
            {
                return MemoryMappedFile.CreateOrOpen(_nonPersistedSHImageName, _nonPersistedSHImageCapacity);
            }
            catch (System.ArgumentOutOfRangeException ex)
            {
                LOG.Debug("ArgumentOutOfRangeException in SharedMemoryHelper::CreateOrOpenSharedMemory.Error " + ex.Message);
            }
            catch (System.ArgumentException ex)
            {
                LOG.Debug("ArgumentException in SharedMemoryHelper::CreateOrOpenSharedMemory.Error " + ex.Message);
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception in SharedMemoryHelper::CreateOrOpenSharedMemory.Error " + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// This fails when no process holds the region open, and then returns null.
        /// </summary>
        private MemoryMappedFile OpenExistingSharedMemory()
        {
            try
            {
                return MemoryMappedFile.OpenExisting(_nonPersistedSHImageName);
            }
            catch (System.ArgumentOutOfRangeException ex)
            {
                LOG.Debug("ArgumentOutOfRangeException in SharedMemoryHelper::OpenExistingSharedMemory.Error " + ex.Message);
            }
            catch (System.ArgumentException ex)
            {
                LOG.Debug("ArgumentException in SharedMemoryHelper::OpenExistingSharedMemory.Error " + ex.Message);
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception in SharedMemoryHelper::OpenExistingSharedMemory.Error " + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// A size of 0 maps from the offset to the end of the region, so a 4096-byte region at
        /// offset 100 leaves 3996 bytes. An offset past the end gives null.
        /// </summary>
        private MemoryMappedViewStream CreateViewStream(MemoryMappedFile memMapFile, long offset)
        {
            try
            {
                return memMapFile.CreateViewStream(offset, 0);
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception in SharedMemoryHelper::CreateViewStream.Error " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// The whole list is written as JSON at the start of the region, so a read with the default
        /// offset gets it back.
        /// </summary>
        public void CreateOrOpenViewStream<T>(ref List<T> items)
        {
            MemoryMappedFile memMapFile = CreateOrOpenSharedMemory();
            if (memMapFile != null)
            {
                // Ownership comes only from WaitOne, which blocks with no timeout. Other processes
                // that open the same mutex name wait here as well.
                using (Mutex writeMutex = new Mutex(false, _mutexName))
                {
                    bool hasHandle = false;
                    try
                    {
                        hasHandle = writeMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        hasHandle = true;
                    }

                    try
                    {
                        var viewStream = memMapFile.CreateViewStream();
                        if (viewStream != null)
                        {
                            var binaryWriter = new BinaryWriter(viewStream);
                            var serializedData = JsonConverter.SerializeObject(items);
                            binaryWriter.Write(serializedData);
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Debug("Exception in SharedMemoryHelper::CreateOrOpenViewStream.Error " + ex.Message);
                    }
                    finally
                    {
                        // The release sits in finally, so a failed serialize or write still frees
                        // the mutex for other processes.
                        writeMutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// The offset must match the one the writer used. Any failure to open the region or to read
        /// gives an empty string.
        /// </summary>
        public string CreateOrOpenViewStreamRead(int offset = 0)
        {
            MemoryMappedFile memMapFile = CreateOrOpenSharedMemory();
            if (memMapFile != null)
            {
                using (Mutex writeMutex = new Mutex(false, _mutexName))
                {
                    bool hasHandle = false;
                    try
                    {
                        hasHandle = writeMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        hasHandle = true;
                    }

                    try
                    {
                        var viewStream = CreateViewStream(memMapFile, offset);
                        if (viewStream != null)
                        {
                            var binaryReader = new BinaryReader(viewStream);
                            // ReadString reads a 7-bit encoded length, then that many UTF-8 bytes,
                            // so "abc" is stored as the byte 3 followed by three bytes.
                            return binaryReader.ReadString();
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Debug(string.Format("Exception in SharedMemoryHelper::CreateOrOpenViewStreamRead with offset value '{0}'.Error {1}", offset, ex.Message));
                    }
                    finally
                    {
                        writeMutex.ReleaseMutex();
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Writes content length-prefixed at the offset. Older bytes past the new end stay, but the
        /// prefix limits what ReadString returns. A null content throws inside the try and is only
        /// logged.
        /// </summary>
        public void CreateOrOpenViewStreamWrite(string content, int offset = 0)
        {
            MemoryMappedFile memMapFile = CreateOrOpenSharedMemory();
            if (memMapFile != null)
            {
                using (Mutex writeMutex = new Mutex(false, _mutexName))
                {
                    bool hasHandle = false;
                    try
                    {
                        hasHandle = writeMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        hasHandle = true;
                    }

                    try
                    {
                        // The length prefix goes at the offset, not at the start of the region. A
                        // string too long for the rest of the view throws, and the error is only
                        // logged.
                        var viewStream = CreateViewStream(memMapFile, offset);
                        if (viewStream != null)
                        {
                            var binaryWriter = new BinaryWriter(viewStream);
                            binaryWriter.Write(content);
                        }

                    }
                    catch (Exception ex)
                    {
                        LOG.Debug(string.Format("Exception in SharedMemoryHelper::CreateOrOpenViewStreamWrite with offset value '{0}'.Error {1}", offset, ex.Message));
                    }
                    finally
                    {
                        writeMutex.ReleaseMutex();
                    }
                }
            }
        }

        private void Dispose()
        {
        }
    }
}
