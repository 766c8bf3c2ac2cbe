// A stand-in for a time-stamp authority (not served here): answers RFC 3161 time-stamp requests
// (POST application/timestamp-query) over HTTP on 127.0.0.1 with real tokens made by BouncyCastle.
// Usage: TsaServer.exe PORT [TSA_CERT.pem TSA_KEY.pem]
// Without files it makes its own RSA key and a self-signed certificate with the critical timeStamping EKU.
using System;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TsaServer
{
    /// <summary>
    /// Runs until stopped, answering each HTTP request on loopback, port 18082 by default, with a
    /// time-stamp response that BouncyCastle builds from the body read as an RFC 3161 request. The
    /// token is SHA-256 and signed with the given or generated certificate, and serials count up
    /// from the start time in ticks. An unreadable request gets status 400, with its error printed.
    /// </summary>
    public static class Program
    {
        private static long serial = DateTime.UtcNow.Ticks;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18082;
            X509Certificate cert;
            AsymmetricKeyParameter key;
            if (args.Length > 2)
            {
                cert = (X509Certificate)ReadPem(args[1]);
                object k = ReadPem(args[2]);
                key = k is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter)k;
            }
            else
            {
                MakeCertificate(out cert, out key);
            }

            var tokenGenerator = new TimeStampTokenGenerator(key, cert, TspAlgorithms.Sha256, "1.2.3.4.1");
            tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("TSA listening on http://127.0.0.1:" + port + "/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    var request = new TimeStampRequest(body.ToArray());
                    TimeStampResponse response;
                    lock (responseGenerator)
                        response = responseGenerator.Generate(request, BigInteger.ValueOf(++serial), DateTime.UtcNow);
                    byte[] answer = response.GetEncoded();
                    context.Response.ContentType = "application/timestamp-reply";
                    context.Response.ContentLength64 = answer.Length;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private static object ReadPem(string path)
        {
            using (var reader = new StreamReader(path))
                return new PemReader(reader).ReadObject();
        }

        private static void MakeCertificate(out X509Certificate cert, out AsymmetricKeyParameter key)
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = keyGenerator.GenerateKeyPair();

            var name = new X509Name("CN=Elrelia Test TSA,O=Elrelia Test");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            cert = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private));
            key = pair.Private;
        }
    }
}
