// Stand-in for System.IO.Ports.SerialPort (with Parity, StopBits, Handshake), compiled in place of the
// System.IO.Ports package when trk.csproj is built with -p:StandIn=true. It has only the members Trk.cs uses.
// Open() connects to the Unix-domain socket whose path is the port name ("COM1" in the working directory),
// where stubs/dispenser.py answers as the dispensers do; the line settings have no effect on a socket.
using System.Net.Sockets;

namespace System.IO.Ports
{
    public enum Parity { Even }

    public enum StopBits { Two }

    public enum Handshake { None }

    public class SerialPort
    {
        private string portName;
        private Socket socket;

        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
        public bool RtsEnable { get; set; }
        public int WriteTimeout { get; set; }
        public int ReadTimeout { get; set; }

        public SerialPort(string portName)
        {
            this.portName = portName;
        }

        public void Open()
        {
            Socket s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            s.Connect(new UnixDomainSocketEndPoint(portName));
            socket = s;
        }

        public void Close()
        {
            // The socket is kept after Close, so a later Write or ReadByte fails on the disposed
            // socket, not with .NET's InvalidOperationException.
            if (socket != null)
            {
                socket.Close();
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            openSocket().SendTimeout = WriteTimeout;
            socket.Send(buffer, offset, count, SocketFlags.None);
        }

        // Throws a SocketException when ReadTimeout passes with no byte.
        public int ReadByte()
        {
            byte[] b = new byte[1];
            openSocket().ReceiveTimeout = ReadTimeout;
            if (socket.Receive(b) == 0)
            {
                throw new IOException("Линия " + portName + " закрыта");
            }
            return b[0];
        }

        private Socket openSocket()
        {
            if (socket == null)
            {
                throw new InvalidOperationException("Порт " + portName + " не открыт");
            }
            return socket;
        }
    }
}
