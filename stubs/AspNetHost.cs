// Stand-in for the ASP.NET host (the web server and its pipeline), which does not run here. It
// makes HttpContext.Current for a request to an application folder as the pipeline would: the
// application's root path, Server.MapPath into the folder, an InProc session and HttpRuntime's
// cache. Tests and the example use it in place of the server.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace AspNetHost
{
    public static class Host
    {
        /// <summary>
        /// Starts a request to the application in the folder with a new, empty session, and makes
        /// it HttpContext.Current. The folder is fixed by the first call in a process.
        /// </summary>
        public static HttpContext BeginRequest(string applicationFolder)
        {
            string root = Path.GetFullPath(applicationFolder).TrimEnd('/') + "/";
            if (AppDomain.CurrentDomain.GetData(".appPath") == null)
            {
                AppDomain.CurrentDomain.SetData(".appPath", root);
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
            }
            HttpContext context = new HttpContext(new Request((string)AppDomain.CurrentDomain.GetData(".appPath")));
            HttpSessionStateContainer session = new HttpSessionStateContainer(
                Guid.NewGuid().ToString("N"), new SessionStateItemCollection(), new HttpStaticObjectsCollection(),
                20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            return context;
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly string _root;

            public Request(string root) : base("/", root, "default.aspx", "", new StringWriter())
            {
                _root = root;
            }

            public override string MapPath(string virtualPath)
            {
                string path = virtualPath.TrimStart('~').TrimStart('/');
                return Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
            }
        }
    }
}
