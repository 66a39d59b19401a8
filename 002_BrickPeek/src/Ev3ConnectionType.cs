namespace BrickPeek
{
    /// <summary>
    /// The links the connect dialog offers
    /// </summary>
    public enum Ev3ConnectionType
    {
        Usb,
        Bluetooth,
        Wifi
    }
}
