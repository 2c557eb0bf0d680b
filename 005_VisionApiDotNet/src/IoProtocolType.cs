/*
 * Lists the fieldbus and serial protocols whose I/O buffers the communication layer exchanges.
 */
namespace VisionApiDotNet
{
    public enum IoProtocolType
    {
        EtherNetIp  ,
        Profinet    ,
        EtherCat    ,
        Plug        ,
        NonProcedural
    }
}
