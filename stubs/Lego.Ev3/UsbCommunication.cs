// Stand-in for the brick library's USB link. No USB brick exists here: this link reaches the
// stand-in brick on this machine instead (loopback, port 5555).
using System.Net;

namespace Lego.Ev3.Desktop
{
    public class UsbCommunication : NetworkCommunication
    {
        public UsbCommunication() : base(IPAddress.Loopback.ToString())
        {
        }
    }
}
