// Stand-in for the authorization (licence) server at the settings' serviceurl. It always refuses
// the licence request (HTTP 403), whatever key or header comes with it, and accepts the product
// and terminal reports, printing each body with its Hospital-Key header.
// Usage: LicenceServer PREFIX (e.g. http://127.0.0.1:18080/)
using System;
using System.IO;
using System.Net;

static class Program
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("licence server stand-in listening on " + args[0]);
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/authorization/get-authorization-by-hospital-no")
            {
                context.Response.StatusCode = 403;
            }
            else if (request.HttpMethod == "POST" && (path == "/model/upload" || path == "/terminal/upload"))
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    Console.WriteLine("POST " + path + " Hospital-Key=" + request.Headers["Hospital-Key"] + " " + reader.ReadToEnd());
                }
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
