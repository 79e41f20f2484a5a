/*
 * Declares callbacks for connection recovery, closing, and turning keepalive off or on.
 */
namespace Monitor_client
{
    public interface ISensuClientListener
    {
        void ConnectionRecovered();
        void Close();
        void DisableKeepalive();
        void EnableKeepalive();
    }
}
