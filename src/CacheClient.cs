/*
 * Sends JSON GET and SET requests to a cache server over one persistent TCP connection and parses
 * the JSON reply. Each message in both directions is framed by a 4-byte big-endian length prefix.
 * The constructor opens the connection, but a failed connect leaves the client and stream null
 * instead of throwing. Send reconnects lazily before each attempt, and on any exception it closes
 * the connection and tries once more. It returns null after two failed attempts or when no
 * connection can be made, so callers must handle a null result.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace get_maya_infos
{
    /// <summary>TCP cache client for the RenderApp cache server</summary>
    public class CacheClient : IDisposable
    {
        private string _host;
        private int _port;
        private TcpClient _client;
        private NetworkStream _stream;

        public CacheClient(string host, int port)
        {
            _host = host;
            _port = port;
            Connect();
        }

        /// <summary>
        /// Connection errors are swallowed and both fields are left null, which Send reports by
        /// returning null.
        /// </summary>
        private void Connect()
        {
            try
            {
                _client = new TcpClient(_host, _port);
                _stream = _client.GetStream();
            }
            catch (Exception)
            {
                _client = null;
                _stream = null;
            }
        }

        private void EnsureConnected()
        {
            // Connected reflects only the last socket operation, so a dropped peer may show up
            // only when a read or write fails in Send.
            if (_client == null || !_client.Connected || _stream == null)
            {
                Close();
                Connect();
            }
        }

        /// <summary>
        /// Each field is nulled after closing, so repeated calls do nothing and EnsureConnected
        /// sees the client as disconnected.
        /// </summary>
        public void Close()
        {
            if (_stream != null) { _stream.Close(); _stream = null; }
            if (_client != null) { _client.Close(); _client = null; }
        }

        public void Dispose() { Close(); }

        public JObject Get(string path)
        {
            var request = new JObject();
            request["cmd"] = "GET";
            request["path"] = path;
            return Send(request);
        }

        public JObject Set(string path, JToken assets, string type = "maya_infos")
        {
            var request = new JObject();
            request["cmd"] = "SET";
            request["path"] = path;
            request["assets"] = assets;
            request["type"] = type;
            return Send(request);
        }

        private JObject Send(JObject request)
        {
            int retries = 0;
            // Two attempts in all: the first failure closes the connection, and the next pass
            // reconnects through EnsureConnected.
            while (retries < 2)
            {
                try
                {
                    EnsureConnected();
                    if (_stream == null) return null;

                    string json = request.ToString(Newtonsoft.Json.Formatting.None);
                    byte[] data = Encoding.UTF8.GetBytes(json);
                    // HostToNetworkOrder makes the length big-endian, so a 300-byte body gives
                    // header bytes 00 00 01 2C.
                    byte[] header = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(data.Length));
                    _stream.Write(header, 0, header.Length);
                    _stream.Write(data, 0, data.Length);

                    byte[] respHeader = new byte[4];
                    int read = 0;
                    // Read may return fewer bytes than requested, so the loop runs until all four
                    // arrive; a return of zero means the peer closed.
                    while (read < 4)
                    {
                        int n = _stream.Read(respHeader, read, 4 - read);
                        if (n == 0) throw new System.IO.IOException("Connection closed prematurely");
                        read += n;
                    }
                    int respLen = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(respHeader, 0));
                    if (respLen < 0) throw new System.IO.IOException("Invalid response length");
                    byte[] respData;
                    using (var respBuffer = new System.IO.MemoryStream())
                    {
                        byte[] chunk = new byte[8192];
                        read = 0;
                        while (read < respLen)
                        {
                            // Each read is capped at 8192 bytes and at the bytes still owed, so it
                            // never consumes past this frame.
                            int n = _stream.Read(chunk, 0, Math.Min(chunk.Length, respLen - read));
                            if (n == 0) throw new System.IO.IOException("Connection closed prematurely");
                            respBuffer.Write(chunk, 0, n);
                            read += n;
                        }
                        respData = respBuffer.ToArray();
                    }

                    string respStr = Encoding.UTF8.GetString(respData);
                    return JObject.Parse(respStr);
                }
                catch (Exception)
                {
                    // Any failure, including a parse error, drops the connection because a partly
                    // read frame would leave the stream misaligned.
                    Close();
                }
                retries++;
            }
            return null;
        }
    }
}
