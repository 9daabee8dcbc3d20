// Stand-in for the vendor's floating-licence server (the WCF net.tcp service behind
// EncryptedLicenseProvider.ILicenseService). It always refuses: the reply to a request has the
// layout the client reads (Int32 length, signature, body = the request's nonce and installation
// id) but its "signature" is only the request's MD5 repeated, which no vendor key verifies.
// net.tcp without security on 127.0.0.1 only, at the port the caller gives.
using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using Licensing;

namespace LicenseServers
{
    public sealed class LicenseTcpServer : IDisposable
    {
        private readonly ServiceHost host;
        private readonly RenewalService service = new RenewalService();

        public LicenseTcpServer(int port)
        {
            Url = "net.tcp://127.0.0.1:" + port + "/licence";
            host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(EncryptedLicenseProvider.ILicenseService), new NetTcpBinding(SecurityMode.None), Url);
            host.Open();
        }

        public string Url { get; }

        public int Requests => service.Requests;

        public void Dispose() => ((IDisposable)host).Dispose();

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private sealed class RenewalService : EncryptedLicenseProvider.ILicenseService
        {
            internal int Requests;

            // Request bytes 9-32 are the nonce and the installation id (ChannelRegistry.SendRequest's layout).
            public byte[] EIGwTGOrLkVIf0FnPhJw9iR(byte[] request)
            {
                Interlocked.Increment(ref Requests);
                byte[] hash = MD5.Create().ComputeHash(request);
                byte[] reply = new byte[4 + 128 + 24];
                BitConverter.GetBytes(128).CopyTo(reply, 0);
                for (int i = 0; i < 128; i++) reply[4 + i] = hash[i % 16];
                Array.Copy(request, 9, reply, 4 + 128, 24);
                return reply;
            }
        }
    }
}
