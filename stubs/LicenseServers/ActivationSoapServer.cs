// Stand-in for the vendor's online activation server (the SOAP service behind
// ActivationWebService.Activate). It always refuses: the reply to a request is the AES-CBC text
// (the client's key) of the request's 8 nonce bytes inverted, which decrypts but never matches
// the nonce the client checks for. HTTP on 127.0.0.1 only, at the port the caller gives.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Licensing;

namespace LicenseServers
{
    public sealed class ActivationSoapServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public int Requests;

        public ActivationSoapServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                Interlocked.Increment(ref Requests);
                string reply;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(context.Request.InputStream);
                    byte[] request = Convert.FromBase64String(envelope.GetElementsByTagName("license", "http://tempuri.org/")[0].InnerText);
                    reply = "<ActivateResponse xmlns=\"http://tempuri.org/\"><ActivateResult>"
                        + Convert.ToBase64String(Refuse(request)) + "</ActivateResult></ActivateResponse>";
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    reply = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                }
                byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                    + reply + "</soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // Request bytes 9-16 are the nonce (ActivationChecker.CheckActivation's layout).
        private static byte[] Refuse(byte[] request)
        {
            byte[] inverted = new byte[8];
            for (int i = 0; i < 8; i++) inverted[i] = (byte)~request[9 + i];
            using (SymmetricAlgorithm aes = Rijndael.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(EncryptedLicenseProvider.KeyMaterial, EncryptedLicenseProvider.KeyBuffer))
                return encryptor.TransformFinalBlock(inverted, 0, 8);
        }

        public void Dispose() => listener.Close();
    }
}
