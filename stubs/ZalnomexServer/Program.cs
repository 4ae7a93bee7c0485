// Stand-in for the Zalnomex web service, as a console program. Not the product.
using System;
using System.Linq;
using System.Threading;

namespace Zalnomex.Stub
{
    public static class Program
    {
        /// <summary>
        /// Options: --port N --https-port N --token T --company NAME --service-account EMAIL --template NAME (repeatable)
        /// --language CODE=NAME (repeatable) --client-id ID --client-secret SECRET --cert FILE.crt --key FILE.pvk
        /// </summary>
        public static int Main(string[] args)
        {
            var options = new ServerOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); break;
                    case "--https-port": options.HttpsPort = int.Parse(value); break;
                    case "--token": options.Token = value; break;
                    case "--company": options.CompanyName = value; break;
                    case "--service-account": options.ServiceAccountEmail = value; break;
                    case "--template": options.Templates.Add(value); break;
                    case "--language": options.Languages[value.Split('=')[0]] = value.Split('=')[1]; break;
                    case "--client-id": options.ClientId = value; break;
                    case "--client-secret": options.ClientSecret = value; break;
                    case "--cert": options.CertificateFile = value; break;
                    case "--key": options.KeyFile = value; break;
                    default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
                }
            }
            using (var server = new ZalnomexServer(options).Start())
            {
                Console.WriteLine($"Zalnomex stand-in: API {server.BaseUrl}, OpenID provider {server.IssuerUrl}");
                Console.WriteLine($"Company {server.CompanyId}, service account {options.ServiceAccountEmail} ({server.ServiceAccountId})");
                foreach (var room in server.Rooms.Values.Where(r => r.Template))
                    Console.WriteLine($"Template room {room.Name}: {room.Id}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
