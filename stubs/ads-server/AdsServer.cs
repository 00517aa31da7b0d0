// Plain stand-in for the cross-ads server, which can't be had here: serves the files under a folder
// on 127.0.0.1, to requests sent to it as an HTTP proxy (the file is found by the URL's path) and to
// direct ones; 404 where there is no such file. Point http_proxy at it to reach the fixed INFO_URL.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

public class AdsServer
{
    readonly string root;
    readonly TcpListener listener;

    public AdsServer(string root, int port = 0)
    {
        this.root = root;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    // Starts serving and returns the port.
    public int Start()
    {
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Answer(client));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    void Answer(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string target = reader.ReadLine().Split(' ')[1];
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }

            string path = Uri.UnescapeDataString(new Uri(new Uri("http://127.0.0.1/"), target).AbsolutePath);
            string file = Path.Combine(root, path.TrimStart('/'));
            bool found = File.Exists(file);
            byte[] body = found ? File.ReadAllBytes(file) : new byte[0];
            string status = found ? "200 OK" : "404 Not Found";
            Console.WriteLine("ads server: GET " + target + " -> " + status);

            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
