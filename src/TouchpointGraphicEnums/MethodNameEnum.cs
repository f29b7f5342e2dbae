/*
 * Names graphics-related operations with codes from 0 to 500 in steps of 100; None is 0 and
 * therefore the default value.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicEnums
{
    public enum MethodNameEnum
    {
        None = 0,
        CollectData = 100,
        ConnectNamePipe = 200,
        CreateInstance = 300,
        CollectDataRequired = 400,
        PingNamePipe = 500
    }
}
