// Serves requests of the example site through ASP.NET's System.Web.Hosting, in an application domain of
// its own: Host.Create(siteDir) once, then Process(...) for each request.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Example
{
    public class Host : MarshalByRefObject
    {
        /// <summary>
        /// CreateApplicationHost starts a new application domain in which the virtual root "/" maps
        /// to the full physical path, and returns a remoting proxy to a Host created there. The
        /// host type's assembly has to be found in that directory's bin folder, so Program passes
        /// the parent of the folder holding the executable.
        /// </summary>
        public static Host Create(string siteDir)
        {
            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(siteDir));
        }

        // GET when formData is null, else a POST of the urlencoded formData; returns the response body.
        public string Process(string pageAndQuery, string formData)
        {
            string page = pageAndQuery;
            string query = "";
            // The split is at the first '?'. For example, "Default.aspx?list=Links&menu=List"
            // gives page "Default.aspx" and query "list=Links&menu=List", and with no '?' the
            // query stays empty.
            int q = pageAndQuery.IndexOf('?');
            if (q >= 0)
            {
                page = pageAndQuery.Substring(0, q);
                query = pageAndQuery.Substring(q + 1);
            }
            StringWriter output = new StringWriter();
            Request request = new Request(page, query, output, formData);
            // ProcessRequest may return before the page has finished. Waiting on Done, which
            // EndOfRequest sets, keeps the output from being read while it is still incomplete.
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return output.ToString();
        }

        /// <summary>
        /// A null lease keeps the proxy from expiring between Process calls made across the domain
        /// boundary.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly byte[] body;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public Request(string page, string query, TextWriter output, string formData)
                : base(page, query, output)
            {
                if (formData != null)
                {
                    body = Encoding.UTF8.GetBytes(formData);
                }
            }

            public override string GetHttpVerbName()
            {
                return body == null ? "GET" : "POST";
            }

            public override string GetKnownRequestHeader(int index)
            {
                // For a POST, this content type and length let ASP.NET parse the preloaded body
                // into Request.Form.
                if (body != null && index == HeaderContentType)
                {
                    return "application/x-www-form-urlencoded";
                }
                if (body != null && index == HeaderContentLength)
                {
                    return body.Length.ToString();
                }
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return body != null;
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                Done.Set();
            }
        }
    }
}
