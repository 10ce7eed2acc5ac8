/*
 * Declares the callback shapes that pass a byte buffer and its length.
 */
namespace OTA
{
    public delegate void receiveProtocolData_Pro(byte[] buff, int len);
    public delegate void send_data_cb(byte[] buff, int len);
}
