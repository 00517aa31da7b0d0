// Plain stand-in for the cross-ads server, which can't be had here: serves the files under a folder
// on 127.0.0.1, to requests sent to it as an HTTP proxy (the file is found by the URL's path), over
// HTTPS tunnels (CONNECT) with a certificate for the host from its own authority, and to direct ones;
// 404 where there is no such file. Point https_proxy at it, and have the device trust its authority,
// to reach the fixed INFO_URL.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

public class AdsServer
{
    readonly string root;
    readonly TcpListener listener;
    public readonly X509Certificate2 authority;

    public AdsServer(string root, int port = 0)
    {
        this.root = root;
        listener = new TcpListener(IPAddress.Loopback, port);
        CertificateRequest request = new CertificateRequest("CN=ads server stand-in", ECDsa.Create(), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        authority = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    X509Certificate2 Issue(string host)
    {
        ECDsa key = ECDsa.Create();
        CertificateRequest request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        byte[] serial = Guid.NewGuid().ToByteArray();
        return request.Create(authority, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1), serial).CopyWithPrivateKey(key);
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
        using (Stream network = client.GetStream())
        {
            Stream stream = network;
            string[] line = ReadRequest(stream);
            string target = line[1];
            if (line[0] == "CONNECT")
            {
                string host = target.Split(':')[0];
                network.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                SslStream tunnel = new SslStream(network);
                tunnel.AuthenticateAsServer(Issue(host));
                stream = tunnel;
                target = "https://" + host + ReadRequest(stream)[1];
            }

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

    // The request line's words; the headers are read past.
    static string[] ReadRequest(Stream stream)
    {
        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
        string[] line = reader.ReadLine().Split(' ');
        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
        return line;
    }
}
