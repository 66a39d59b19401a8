// Stand-in for the brick library's Bluetooth link. No Bluetooth brick exists here: whatever COM
// port is given, this link reaches the stand-in brick on this machine (loopback, port 5555).
using System.Net;

namespace Lego.Ev3.Desktop
{
    public class BluetoothCommunication : NetworkCommunication
    {
        public BluetoothCommunication(string port) : base(IPAddress.Loopback.ToString())
        {
        }
    }
}
