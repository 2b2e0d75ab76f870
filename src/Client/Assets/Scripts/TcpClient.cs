/*
 * Wraps a blocking IPv4 TCP socket to a fixed host and port. Connect opens a fresh socket on each
 * call, Write sends a buffer in one Send, and Read blocks until an exact byte count has arrived,
 * turning socket errors into the return codes its callers test.
 */
using System.Net.Sockets;

public class TcpClient
{
    public Socket socket;
    readonly string host;
    readonly int port;

    public TcpClient(string host, int port)
    {
        this.host = host;
        this.port = port;
    }

    //a new connection each time; socket is swapped only once it is open or has failed
    public bool Connect()
    {
        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // A one-second receive timeout makes an idle Read return -1 about once a second instead of
        // waiting indefinitely.
        s.ReceiveTimeout = 1000;
        try
        {
            s.Connect(host, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            socket = s;
        }
    }

    public bool Write(byte[] buffer, int count)
    {
        try
        {
            // A partial send counts as failure, and so does any exception, including a call made
            // before Connect has set socket.
            return socket.Send(buffer, 0, count, SocketFlags.None) == count;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    //count bytes at offset : count ; -1 : timeout, or the socket was closed here for a new one ; 0 : connection gone
    public int Read(byte[] buffer, int offset, int count)
    {
        int got = 0;
        while (got < count)
        {
            try
            {
                int n = socket.Receive(buffer, offset + got, count - got, SocketFlags.None);
                if (n == 0)
                    return 0;
                got += n;
            }
            catch (SocketException e)
            {
                // Once some bytes have arrived, a timeout keeps waiting, so a message is never
                // handed back half read: for count 8, Receive giving 3, then timing out, then
                // giving 5 returns 8.
                if (e.SocketErrorCode == SocketError.TimedOut && got > 0)
                    continue;
                return e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.ConnectionAborted
                    || e.SocketErrorCode == SocketError.OperationAborted ? -1 : 0;
            }
            catch (System.ObjectDisposedException)
            {
                return -1;
            }
        }
        return count;
    }
}
