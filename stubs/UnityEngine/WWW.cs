// Stand-in for Unity's WWW, not Unity: a real HTTP GET of the URL; a coroutine that yields it waits until it has ended.
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW
    {
        readonly Task download;

        public string text {get; private set;}
        /// null on success, else what failed (an HTTP status other than success included)
        public string error {get; private set;}
        public bool isDone { get{return download.IsCompleted;} }

        public WWW(string url)
        {
            text = string.Empty;
            download = Task.Run(() =>
            {
                try
                {
                    using(var client = new WebClient {Encoding = Encoding.UTF8})
                    {
                        text = client.DownloadString(url);
                    }
                }
                catch(WebException e)
                {
                    error = e.Message;
                }
            });
        }
    }
}
