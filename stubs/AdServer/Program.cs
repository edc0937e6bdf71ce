// Stand-in for the ad server, not a rebuild. On 127.0.0.1 it answers POST .../get_game_settings with
// a settings file ({base} replaced by its own address), serves the files beside that file (the
// images), and answers 200 to a POST on any other path (the impression reports). It prints what it
// gets. Usage: AdServer PORT SETTINGS_FILE
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace AdServer
{
    public class Server
    {
        readonly HttpListener m_listener = new HttpListener();
        readonly string m_settingsPath;
        readonly TextWriter m_output;

        public Server(int port, string settingsPath, TextWriter output)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            m_settingsPath = Path.GetFullPath(settingsPath);
            m_output = output;
            m_listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            m_listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            m_listener.Close();
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Answer(context);
            }
        }

        void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] body = new byte[0];
            if (context.Request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                if (path.EndsWith("/get_game_settings"))
                {
                    m_output.WriteLine("settings game_key=" + form["game_key"] + " device_id=" + form["device_id"] + " version=" + form["version"] + " build=" + form["build"]);
                    body = Encoding.UTF8.GetBytes(File.ReadAllText(m_settingsPath).Replace("{base}", BaseUrl));
                }
                else
                {
                    m_output.WriteLine("report " + path + " " + form["MessageBody"]);
                }
            }
            else
            {
                // Only files directly beside the settings file.
                string file = Path.Combine(Path.GetDirectoryName(m_settingsPath), Path.GetFileName(path));
                if (File.Exists(file))
                {
                    m_output.WriteLine("image " + path);
                    body = File.ReadAllBytes(file);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }

        static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1], Console.Out);
            server.Start();
            Console.WriteLine("Ad server on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
