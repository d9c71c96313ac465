// Stand-in for Azure's storage client library: only the members the site calls. It talks HTTP to the
// storage service named by the appSettings AccountName, AccountSharedKey, BlobStorageEndpoint and
// TableStorageEndpoint (here the stand-in server in StorageServer.cs), by path, with no request signing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Microsoft.Samples.ServiceHosting.StorageClient
{
    /// <summary>
    /// The real storage client library signs every request with the account's shared key; this stub
    /// never uses Base64Key, so requests go out unsigned and a service that checks signatures would
    /// refuse them.
    /// </summary>
    public delegate void RetryPolicy(Action action);

    public static class RetryPolicies
    {
        /// <summary>
        /// Tries the action up to numberOfTries times, interval apart; the last failure is thrown.
        /// </summary>
        public static RetryPolicy RetryN(int numberOfTries, TimeSpan interval)
        {
            return action =>
            {
                for (int tries = 1; ; tries++)
                {
                    try
                    {
                        action();
                        return;
                    }
                    catch (Exception) when (tries < numberOfTries)
                    {
                        Thread.Sleep(interval);
                    }
                }
            };
        }
    }

    public class StorageException : Exception
    {
        public StorageException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// The service refused the request (a 4xx status): sending it again won't help.
    /// </summary>
    public class StorageClientException : StorageException
    {
        public StorageClientException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class StorageAccountInfo
    {
        public Uri BaseUri { get; private set; }
        public string AccountName { get; private set; }
        public string Base64Key { get; private set; }
        /// <summary>
        /// The real StorageAccountInfo takes path-style addressing as a setting; this stub always
        /// answers true, so every URI is built as base, account name, then container or table.
        /// </summary>
        public bool UsePathStyleUris { get { return true; } }

        internal Uri AccountUri { get { return new Uri(BaseUri, AccountName + "/"); } }

        public static StorageAccountInfo GetDefaultBlobStorageAccountFromConfiguration()
        {
            return FromConfiguration("BlobStorageEndpoint");
        }

        public static StorageAccountInfo GetDefaultTableStorageAccountFromConfiguration()
        {
            return FromConfiguration("TableStorageEndpoint");
        }

        private static StorageAccountInfo FromConfiguration(string endpointSetting)
        {
            var settings = ConfigurationManager.AppSettings;
            return new StorageAccountInfo { BaseUri = new Uri(settings[endpointSetting]), AccountName = settings["AccountName"], Base64Key = settings["AccountSharedKey"] };
        }
    }

    /// <summary>
    /// The real ContainerAccessControl enum also has Public; this stub has only Private.
    /// </summary>
    public enum ContainerAccessControl
    {
        Private
    }

    public class BlobProperties
    {
        public BlobProperties(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class BlobContents
    {
        public BlobContents(Stream stream)
        {
            AsStream = stream;
        }

        public Stream AsStream { get; private set; }
    }

    public class BlobStorage
    {
        private Uri _accountUri;

        public RetryPolicy RetryPolicy { get; set; }

        public static BlobStorage Create(StorageAccountInfo account)
        {
            return new BlobStorage { _accountUri = account.AccountUri, RetryPolicy = RetryPolicies.RetryN(1, TimeSpan.Zero) };
        }

        public BlobContainer GetBlobContainer(string containerName)
        {
            return new BlobContainer(new Uri(_accountUri, containerName), RetryPolicy);
        }
    }

    public class BlobContainer
    {
        private readonly Uri _uri;
        private readonly RetryPolicy _retryPolicy;

        internal BlobContainer(Uri uri, RetryPolicy retryPolicy)
        {
            _uri = uri;
            _retryPolicy = retryPolicy;
        }

        /// <summary>
        /// False when the container is there already.
        /// </summary>
        public bool CreateContainer(NameValueCollection metadata, ContainerAccessControl accessControl)
        {
            var headers = new NameValueCollection();
            foreach (string key in metadata)
            {
                headers.Add("x-ms-meta-" + key, metadata[key]);
            }
            return Send("PUT", "?restype=container", headers, null, null);
        }

        /// <summary>
        /// False when the blob is there already and overwrite is not set.
        /// </summary>
        public bool CreateBlob(BlobProperties properties, BlobContents contents, bool overwrite)
        {
            var headers = new NameValueCollection();
            if (!overwrite) headers.Add("If-None-Match", "*");
            var body = new MemoryStream();
            contents.AsStream.CopyTo(body);
            return Send("PUT", "/" + properties.Name, headers, body.ToArray(), null);
        }

        /// <summary>
        /// Writes the blob's bytes into contents; transferAsChunks makes no difference here.
        /// </summary>
        public BlobProperties GetBlob(string name, BlobContents contents, bool transferAsChunks)
        {
            Send("GET", "/" + name, new NameValueCollection(), null, contents.AsStream);
            return new BlobProperties(name);
        }

        public bool DeleteBlob(string name)
        {
            return Send("DELETE", "/" + name, new NameValueCollection(), null, null);
        }

        /// <summary>
        /// False on 409 Conflict; other refusals throw StorageClientException, any other failure
        /// StorageException.
        /// </summary>
        private bool Send(string method, string path, NameValueCollection headers, byte[] body, Stream download)
        {
            bool done = false;
            _retryPolicy(() =>
            {
                var request = (HttpWebRequest)WebRequest.Create(_uri + path);
                request.Method = method;
                request.Headers.Add(headers);
                if (method == "PUT")
                {
                    request.ContentLength = body == null ? 0 : body.Length;
                    using (var requestStream = request.GetRequestStream()) requestStream.Write(body ?? new byte[0], 0, (int)request.ContentLength);
                }
                try
                {
                    using (var response = request.GetResponse())
                    {
                        if (download != null) response.GetResponseStream().CopyTo(download);
                    }
                    done = true;
                }
                catch (WebException e)
                {
                    var status = (int?)(e.Response as HttpWebResponse)?.StatusCode;
                    if (status == (int)HttpStatusCode.Conflict) return;
                    if (status >= 400 && status < 500) throw new StorageClientException(e.Message, e);
                    throw new StorageException(e.Message, e);
                }
            });
            return done;
        }
    }

    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableStorageEntity
    {
        protected TableStorageEntity()
        {
        }

        protected TableStorageEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
    }

    public class TableStorageDataServiceContext : DataServiceContext
    {
        public TableStorageDataServiceContext(Uri accountUri) : base(accountUri)
        {
            IgnoreMissingProperties = true;
        }
    }

    public class TableStorage
    {
        private Uri _accountUri;

        public static TableStorage Create(StorageAccountInfo account)
        {
            return new TableStorage { _accountUri = account.AccountUri };
        }

        public TableStorageDataServiceContext GetDataServiceContext()
        {
            return new TableStorageDataServiceContext(_accountUri);
        }

        /// <summary>
        /// False when the table is there already.
        /// </summary>
        public bool TryCreateTable(string tableName)
        {
            var context = GetDataServiceContext();
            context.AddObject("Tables", new TableEntry { TableName = tableName });
            try
            {
                context.SaveChanges();
                return true;
            }
            catch (DataServiceRequestException e) when ((e.InnerException as DataServiceClientException)?.StatusCode == (int)HttpStatusCode.Conflict)
            {
                return false;
            }
        }

        [DataServiceKey("TableName")]
        public class TableEntry
        {
            public string TableName { get; set; }
        }
    }

    public class TableStorageDataServiceQuery<T>
    {
        private readonly DataServiceQuery<T> _query;
        private readonly RetryPolicy _retryPolicy;

        public TableStorageDataServiceQuery(DataServiceQuery<T> query, RetryPolicy retryPolicy)
        {
            _query = query;
            _retryPolicy = retryPolicy;
        }

        public IEnumerable<T> ExecuteWithRetries()
        {
            List<T> rows = null;
            _retryPolicy(() => rows = _query.Execute().ToList());
            return rows;
        }

        /// <summary>
        /// The stand-in server answers a query whole, with no continuation, so this is one request too.
        /// </summary>
        public IEnumerable<T> ExecuteAllWithRetries()
        {
            return ExecuteWithRetries();
        }
    }
}
