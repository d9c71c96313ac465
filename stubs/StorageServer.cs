// Stand-in for the Azure storage service: an in-memory server on the loopback endpoints that the
// appSettings BlobStorageEndpoint and TableStorageEndpoint name. Blobs live in containers
// (/account/container?restype=container, /account/container/blob); tables speak the Atom dialect of
// DataServiceContext (/account/Tables, /account/table, $filter with eq and and). A key that is there
// already gets 409, what is not there 404. Run alone it serves until it is ended.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Samples.ServiceHosting.StorageClient;

namespace StorageStandIn
{
    public static class StorageServer
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Data = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace Metadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private static readonly string[] KeyNames = { "TableName", "PartitionKey", "RowKey" };

        private static readonly Dictionary<string, Dictionary<string, byte[]>> Containers = new Dictionary<string, Dictionary<string, byte[]>>();
        // Each table's rows, as their m:properties elements; the table Tables lists the others.
        private static readonly Dictionary<string, List<XElement>> Tables = new Dictionary<string, List<XElement>> { { "Tables", new List<XElement>() } };

        public static void Main()
        {
            Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(StorageAccountInfo.GetDefaultBlobStorageAccountFromConfiguration().BaseUri.AbsoluteUri);
            string tables = StorageAccountInfo.GetDefaultTableStorageAccountFromConfiguration().BaseUri.AbsoluteUri;
            listener.Prefixes.Add(tables);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // Segments after the account: container and blob, or table with its key.
                    string[] path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Split(new[] { '/' }, 3, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                    try
                    {
                        if (context.Request.Url.AbsoluteUri.StartsWith(tables)) ServeTable(context, path[0]);
                        else ServeBlob(context, path[0], path.Length > 1 ? path[1] : null);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        context.Response.StatusCode = 500;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private static void ServeBlob(HttpListenerContext context, string container, string blob)
        {
            var request = context.Request;
            var response = context.Response;
            Dictionary<string, byte[]> blobs;
            bool found = Containers.TryGetValue(container, out blobs);
            if (request.QueryString["restype"] == "container")
            {
                if (!found) Containers[container] = new Dictionary<string, byte[]>();
                response.StatusCode = found ? 409 : 201;
            }
            else if (!found || (request.HttpMethod != "PUT" && !blobs.ContainsKey(blob)))
            {
                response.StatusCode = 404;
            }
            else if (request.HttpMethod == "PUT")
            {
                bool refused = request.Headers["If-None-Match"] == "*" && blobs.ContainsKey(blob);
                var body = new System.IO.MemoryStream();
                request.InputStream.CopyTo(body);
                if (!refused) blobs[blob] = body.ToArray();
                response.StatusCode = refused ? 409 : 201;
            }
            else if (request.HttpMethod == "DELETE")
            {
                blobs.Remove(blob);
                response.StatusCode = 202;
            }
            else
            {
                response.OutputStream.Write(blobs[blob], 0, blobs[blob].Length);
            }
        }

        private static void ServeTable(HttpListenerContext context, string path)
        {
            var request = context.Request;
            var response = context.Response;
            int keyStart = path.IndexOf('(');
            string table = keyStart < 0 ? path : path.Substring(0, keyStart);
            // Conditions from the key in the path, as in table(PartitionKey='a',RowKey='b'), or from $filter.
            string criteria = (keyStart < 0 ? "" : path.Substring(keyStart)) + request.QueryString["$filter"];
            var conditions = Regex.Matches(criteria, @"(\w+)(?: eq |=)'((?:[^']|'')*)'").Cast<Match>()
                .Select(m => new { Name = m.Groups[1].Value, Value = m.Groups[2].Value.Replace("''", "'") }).ToList();
            List<XElement> rows;
            // Azure table names ignore case when used; the Tables dictionary here uses the default
            // comparer, so table names match only with exactly the same case.
            if (!Tables.TryGetValue(table, out rows))
            {
                response.StatusCode = 404;
                return;
            }
            var matching = rows.Where(row => conditions.All(c => (string)row.Element(Data + c.Name) == c.Value)).ToList();
            XElement answer = null;
            if (request.HttpMethod == "POST")
            {
                var properties = XDocument.Load(request.InputStream).Descendants(Metadata + "properties").Single();
                string key = Key(properties);
                if (rows.Any(row => Key(row) == key))
                {
                    response.StatusCode = 409;
                    return;
                }
                rows.Add(properties);
                if (table == "Tables") Tables[(string)properties.Element(Data + "TableName")] = new List<XElement>();
                answer = Entry(request.Url, table, properties);
                response.StatusCode = 201;
                response.AddHeader("Location", (string)answer.Element(Atom + "id"));
            }
            else if (request.HttpMethod == "DELETE")
            {
                rows.RemoveAll(matching.Contains);
                response.StatusCode = matching.Count == 0 ? 404 : 204;
                return;
            }
            else
            {
                // Any method besides POST and DELETE reaches this branch, so a PUT or MERGE that
                // would update an entity in the real service changes nothing here and only gets a
                // feed back. A key lookup for a missing entity, which gets 404 from the service,
                // gets an empty feed here.
                answer = new XElement(Atom + "feed", new XElement(Atom + "title", table), new XElement(Atom + "id", table),
                    new XElement(Atom + "updated", XmlNow()), matching.Select(row => Entry(request.Url, table, row)));
            }
            response.ContentType = "application/atom+xml";
            new XDocument(answer).Save(response.OutputStream);
        }

        private static string Key(XElement properties)
        {
            return string.Join("\n", KeyNames.Select(name => (string)properties.Element(Data + name)));
        }

        private static XElement Entry(Uri requestUrl, string table, XElement properties)
        {
            string key = string.Join(",", KeyNames.Where(name => properties.Element(Data + name) != null)
                .Select(name => name + "='" + ((string)properties.Element(Data + name)).Replace("'", "''") + "'"));
            string link = table + "(" + key + ")";
            return new XElement(Atom + "entry",
                new XAttribute(XNamespace.Xmlns + "d", Data), new XAttribute(XNamespace.Xmlns + "m", Metadata),
                new XElement(Atom + "id", new Uri(requestUrl, link).AbsoluteUri), new XElement(Atom + "title"), new XElement(Atom + "updated", XmlNow()),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", link)),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), properties));
        }

        private static string XmlNow()
        {
            return DateTime.UtcNow.ToString("o");
        }
    }
}
