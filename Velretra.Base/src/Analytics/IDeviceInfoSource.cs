/*
 * Declares the paid or free device tier and an async source that reports it.
 */
using System.Threading.Tasks;

namespace Velretra.Base.Analytics
{
    public enum DeviceInfo
    {
        Unknown,
        Paid,
        Free
    }

    public interface IDeviceInfoSource
    {
        Task<DeviceInfo> FetchDeviceInfo();
    }
}
