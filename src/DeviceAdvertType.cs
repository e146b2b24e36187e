/*
 * The three SSDP message kinds; Advertise lower-cases each name into an NTS value.
 */
namespace Mivotro.UPnP
{
    enum DeviceAdvertType { Alive, Byebye, Discover }
}
